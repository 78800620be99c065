/*
 * Carries paging and currency-filter options for a balance operations query, alongside two small
 * types that identify an entity by Guid.
 */
using Core.Contracts.Http;

namespace PublisherBackend.CustomerManagement.BalanceOperations;

public class GetBalanceOperationsPageableRequest : IPagingOptions
{
    public uint Page { get; set; }
    public uint? PageCount { get; set; }
    /// <summary>
    /// The page-size bounds (0 to 100) and the default of 10 are fixed for this request type;
    /// callers cannot set them.
    /// </summary>
    public uint MinPageCount => 0;
    public uint MaxPageCount => 100;
    public uint DefaultPageCount => 10;

    public string[]? IncludeCurrencies { get; init; }
    public string[]? ExcludeCurrencies { get; init; }

    public bool AllowZeroEntries { get; init; }
}

public class CampaignReference
{
    public Guid Id { get; init; }
    
    public string? Code { get; init; }
    
    public string? ProductsTitle { get; init; }
}

public class Reference
{
    public Guid Id { get; init; }
}
