/*
 * Writes customer properties from a create request and reads every property of one customer. Both
 * calls are scoped to a publisher, and reads return a read-only collection of DTOs.
 */
using PublisherBackend.CustomerManagement.CustomerProperties.Requests;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PublisherBackend.CustomerManagement.CustomerProperties;

public interface IPropertyManager
{
    Task CreateOrUpdate(CreateRequest request, Guid publisherId, CancellationToken ct = default);
    Task<IReadOnlyCollection<CustomerPropertiesDto>> GetAll(string customerId, Guid publisherId, CancellationToken ct = default);
}
