/*
 * MediatR command naming one customer's balance in one currency, with no result.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Contracts.Balance.GenerateBalanceUpdatedEvent;

public sealed record Command(Guid PublisherId, string CustomerId, string Currency) : IRequest;
