/*
 * Reads three separate views of one publisher customer: general info, balance and status. Each is
 * its own async call with an optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PublisherBackend.CustomerManagement.Retriever;

public interface ICustomerInfoRetriever
{
    Task<CustomerInfo> GetAsync(string customerId, Guid publisherId, CancellationToken ct = default);
    Task<CustomerBalance> GetBalanceAsync(string customerId, Guid publisherId, CancellationToken ct = default);
    Task<CustomerStatus> GetStatusAsync(string customerId, Guid publisherId, CancellationToken ct = default);
}
