/*
 * Declares one contract that attempts to register a customer from a request, and a separate
 * retriever that returns a customer's registration record for a publisher.
 */
using System.Threading.Tasks;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Registration;

public interface ICustomerRegistrationManager
{
    Task TryRegisterCustomer(RegistrationRequest request);
}

public interface ICustomerRegistrationRetriever
{
    Task<CustomerRegistration> Get(string customerId, Guid publisherId, CancellationToken ct = default);
}
