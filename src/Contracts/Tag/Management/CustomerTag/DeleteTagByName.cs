/*
 * Command carrying tag names to remove from one customer, plus the DeletedBy actor.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Contracts.Tag.Management.CustomerTag.DeleteTagByName;

public sealed record Command(Guid PublisherId, string CustomerId, IReadOnlyCollection<string> TagNames, string DeletedBy)
    : IRequest;
