/*
 * Event payload with one customer's balance value in one currency, plus its timestamps.
 */
namespace PublisherBackend.CustomerManagement.Events.Balance.CustomerBalanceUpdated;

public sealed record EventOut(
    string CustomerId, Guid PublisherId, string Currency, long Value, DateTime CreatedAt, DateTime UpdatedAt);
