/*
 * Updates a customer for a publisher and returns the resulting customer model.
 */
namespace PublisherBackend.CustomerManagement.Customers;

public interface ICustomerManager
{
    Task<CustomerModel> UpdateAsync(CustomerModel request, Guid publisherId, CancellationToken ct = default);
}
