/*
 * Command that changes a tag's description and returns the tag.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Tag.Management.Update;

public sealed record Command(Guid Id, Guid PublisherId, string? Description, string UpdatedBy)
    : IRequest<Contracts.Tag.Management.Tag>;
