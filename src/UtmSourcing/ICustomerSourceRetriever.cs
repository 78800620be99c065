/*
 * Resolves a customer source option for a publisher from UTM options, either together with a
 * specific customer id or from the options alone.
 */
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.UtmSourcing;

public interface ICustomerSourceRetriever
{
    Task<CustomerSourceOption> GetForCustomerAndExplicitUtmOptions(string customerId, Guid publisherId, UtmOptions utmOptions, CancellationToken ct = default);
    Task<CustomerSourceOption> Get(UtmOptions utmOptions, Guid publisherId, CancellationToken ct = default);
}
