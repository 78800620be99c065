/*
 * Paging options with a currency, allowing 10 to 10000 items per page and defaulting to 1000 when
 * PageCount is null.
 */
using Core.Contracts.Http;

namespace PublisherBackend.CustomerManagement.Retrievement.TalleZo;

public class GetPgBonusesCustomersPageRequest : IPagingOptions
{
    public string Currency { get; set; }
    
    public uint Page { get; set; }

    public uint? PageCount { get; set; }
    public uint MinPageCount { get; } = 10;
    public uint MaxPageCount { get; } = 10000;
    public uint DefaultPageCount { get; } = 1000;
}
