/*
 * Holds paging input for card listing plus an optional customer filter. It exposes limits of 1 to
 * 100 items per page, with 10 as the default, to IPagingOptions consumers.
 */
using Core.Contracts.Http;

namespace PublisherBackend.CustomerManagement.CustomerCards.Models;

public class CardListRequest : IPagingOptions
{
    public uint MinPageCount { get; } = 1;

    public uint MaxPageCount { get; } = 100;

    public uint DefaultPageCount { get; } = 10;

    public string? CustomerId { get; set; }

    public uint Page { get; set; }

    public uint? PageCount { get; set; }
}
