/*
 * Read model of a tag, with an optional description and created/updated audit fields.
 */
namespace PublisherBackend.CustomerManagement.Contracts.Tag.Management;

public sealed record Tag(
    Guid Id,
    Guid PublisherId,
    string Name,
    string? Description,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    string CreatedBy,
    string UpdatedBy);
