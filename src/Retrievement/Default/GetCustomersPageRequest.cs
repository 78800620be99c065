/*
 * Paging, filter and sort options for the customer page query, validated by
 * GetCustomersPageRequestValidator. The retriever uses Id as an exact customer filter and
 * NeedsTotalCount to decide whether to count. When the sort is not cashback, it orders
 * registrations through SortQueryable.
 */
using Core.Contracts.Http;
using Core.Storage.EntityFrameworkCore.Http;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Retrievement.Default;

public class GetCustomersPageRequest : IPagingOptions, IQueryableSortOptions<CustomerRegistration, CustomerSortOptions>
{
    public uint Page { get; set; }
    /// <summary>
    /// Fixed page-size limits and default exposed through IPagingOptions; they have getters only,
    /// so callers cannot change them.
    /// </summary>
    public uint MinPageCount { get; } = 10;
    public uint MaxPageCount { get; } = 100;
    public uint DefaultPageCount { get; } = 10;
    public uint? PageCount { get; set; }
    public bool NeedsTotalCount { get; set; }
    public string BalanceCurrency { get; set; }
    public string Id { get; set; }
    /// <summary>
    /// Required only when SortBy is TotalCashback.
    /// </summary>
    public string TotalCashbackCurrency { get; set; }
    public CustomerSortOptions SortBy { get; set; }
    public SortOptionsDirection? SortDirection { get; set; }

    /// <summary>
    /// Orders by creation or update time, descending unless a direction is given. Unlisted values
    /// fall back to creation time. TotalCashback throws because the retriever orders that case with
    /// OrderByTotalCashback and never calls this method for it.
    /// </summary>
    public IOrderedQueryable<CustomerRegistration> SortQueryable(IQueryable<CustomerRegistration> source)
    {
        return SortBy switch
        {
            CustomerSortOptions.CreatedAt => source.OrderByWithOrderDirection(o => o.CreatedAt, SortDirection ?? SortOptionsDirection.Desc),
            CustomerSortOptions.UpdatedAt => source.OrderByWithOrderDirection(o => o.UpdatedAt, SortDirection ?? SortOptionsDirection.Desc),
            CustomerSortOptions.TotalCashback => throw new ArgumentException(),
            _ => source.OrderByWithOrderDirection(o => o.CreatedAt, SortDirection ?? SortOptionsDirection.Desc)
        };
    }
}
