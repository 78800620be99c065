/*
 * Read model of one customer's balance with a publisher, in one currency.
 */
namespace PublisherBackend.CustomerManagement.Balance.Get;

public sealed record Balance(
    string CustomerId, Guid PublisherId, string Currency, DateTime CreatedAt, DateTime UpdatedAt, long Value, long Storno);
