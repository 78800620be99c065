/*
 * Returns pages of TalleZo customers for a publisher through two queries. One takes the general
 * customer page request and the other takes the request used by GetPgBonuses.
 */
using Core.Contracts;
using PublisherBackend.CustomerManagement.Contracts.Customer;
using System;
using System.Threading.Tasks;

namespace PublisherBackend.CustomerManagement.Retrievement.TalleZo;

public interface ITalleZoCustomerRetriever
{
    Task<IPageableReadOnlyCollection<TalleZoCustomer>> Get(GetTalleZoCustomersPageRequest request, Guid publisherId);
    Task<IPageableReadOnlyCollection<TalleZoCustomer>> GetPgBonuses(GetPgBonusesCustomersPageRequest request, Guid publisherId);
}
