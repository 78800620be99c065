/*
 * Input for creating a tag: owning publisher, raw name, optional description and creator.
 */
using MediatR;
using PublisherBackend.CustomerManagement.Contracts.Tag.Management;

namespace PublisherBackend.CustomerManagement.Tag.Management.Create;

public sealed record Command(
        Guid PublisherId,
        string Name,
        string? Description,
        string CreatedBy)
    : IRequest<Contracts.Tag.Management.Tag>;
