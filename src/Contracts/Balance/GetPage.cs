/*
 * Paged MediatR query over one publisher's balances, with an optional currency filter, an optional
 * sort by value, creation time or update time, and a sort direction. Through explicit
 * IPageableRequest members, the request declares page sizes from 1 to 1000, with 100 as the
 * default. Each result row carries Value and Storno as separate long amounts.
 */
using Core.Contracts;
using MediatR;

namespace PublisherBackend.CustomerManagement.Contracts.Balance.GetPage;

public sealed class Query : IRequest<PageableReadOnlyCollection<ResultElement>>, IPageableRequest
{
    public Guid PublisherId { get; init; }
    public string? Currency { get; init; }
    /// <summary>
    /// SortBy is nullable, so a request can leave the sort key unset.
    /// </summary>
    public SortType? SortBy { get; init; }
    public SortDirection SortDirection { get; init; }
    public uint Page { get; init; }
    public uint? PageCount { get; init; }

    uint IPageableRequest.MinPageCount => 1;
    uint IPageableRequest.MaxPageCount => 1000;
    uint IPageableRequest.DefaultPageCount => 100;
}

public enum SortType
{
    Value,
    CreatedAt,
    UpdatedAt
}

public enum SortDirection
{
    Ascent,
    Descent
}

public sealed record ResultElement(
    string CustomerId, Guid PublisherId, string Currency, DateTime CreatedAt, DateTime UpdatedAt, long Value, long Storno);
