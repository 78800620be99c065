/*
 * Creates or updates one customer property, selected by key, for a publisher's customer.
 */
using Core.CustomerProperties;

namespace PublisherBackend.CustomerManagement.CustomerProperties;

public interface IPlatformCustomerPropertiesSender
{
    Task CreateOrUpdate(Guid publisherId, string customerId, CustomerPropertyKeys key);
}
