/*
 * MediatR command carrying a publisher and an array of customer ids, with no result.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Contracts.Balance.GenerateBalancesUpdatedEvent;

public sealed record Command(Guid PublisherId, string[] CustomersIds) : IRequest;
