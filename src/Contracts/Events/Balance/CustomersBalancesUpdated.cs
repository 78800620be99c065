/*
 * Event payload naming a publisher and the customers whose balances changed.
 */
namespace PublisherBackend.CustomerManagement.Events.Balance.CustomersBalancesUpdated;

public sealed record EventOut(Guid PublisherId, string[] CustomersIds);
