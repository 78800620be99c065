/*
 * Paging options with a currency, allowing 10 to 1000 items per page and defaulting to 100 when
 * PageCount is null.
 */
using Core.Contracts.Http;

namespace PublisherBackend.CustomerManagement.Retrievement.TalleZo;

public class GetTalleZoCustomersPageRequest : IPagingOptions
{
    public string Currency { get; set; }
    
    public uint Page { get; set; }

    public uint? PageCount { get; set; }
    public uint MinPageCount { get; } = 10;
    public uint MaxPageCount { get; } = 1000;
    public uint DefaultPageCount { get; } = 100;
}
