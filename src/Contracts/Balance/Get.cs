/*
 * MediatR query for one customer's balances: Currency may be omitted and defaults to null, and the
 * answer wraps a list of balance items.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Contracts.Balance.Get;

public sealed record Query(Guid PublisherId, string CustomerId, string? Currency = null) : IRequest<ResultElement>;

public sealed record ResultElement(List<PublisherBackend.CustomerManagement.Balance.Get.Balance> Items);
