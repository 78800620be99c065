/*
 * Lists the fields customers can be sorted by, plus a retriever that returns a page of a
 * publisher's customers or checks whether one customer exists.
 */
using Core.Contracts;
using PublisherBackend.CustomerManagement.Contracts.Customer;

namespace PublisherBackend.CustomerManagement.Retrievement.Default;

public enum CustomerSortOptions
{
    CreatedAt,
    UpdatedAt,
    TotalCashback
}

public interface IDefaultCustomersRetriever
{
    Task<IPageableReadOnlyCollection<Customer>> Get(GetCustomersPageRequest request, Guid publisherId);
    Task<bool> Exists(string customerId, Guid publisherId, CancellationToken ct = default);
}
