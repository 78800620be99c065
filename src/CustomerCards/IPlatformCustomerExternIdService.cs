/*
 * Stores an external identifier for a publisher's customer, taken from a card number and a card
 * type.
 */
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.CustomerCards;

public interface IPlatformCustomerExternIdService
{
    Task StoreExternId(Guid publisherId, string customerId, string cardNumber, CustomerCardType type);
}
