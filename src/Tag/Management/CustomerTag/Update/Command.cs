/*
 * Command carrying a customer's tag ids for a publisher and who made the update.
 */
using System.Collections.Immutable;
using MediatR;

namespace PublisherBackend.CustomerManagement.Tag.Management.CustomerTag.Update;

public sealed record Command(Guid PublisherId, string CustomerId, ImmutableList<Guid> TagIds, string UpdatedBy) : IRequest;
