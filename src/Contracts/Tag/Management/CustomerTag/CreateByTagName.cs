/*
 * Command carrying tag names for one customer, plus the CreatedBy actor; it returns nothing.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Contracts.Tag.Management.CustomerTag.CreateByTagName;

public sealed record Command(Guid PublisherId, string CustomerId, IReadOnlyCollection<string> TagNames, string CreatedBy)
    : IRequest;
