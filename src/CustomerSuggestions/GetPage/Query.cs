/*
 * Requests one page of a publisher's customer suggestions, optionally narrowed by a name prefix,
 * returned as nullable IdName<string> entries.
 */
using Core.Contracts;
using MediatR;

namespace PublisherBackend.CustomerManagement.CustomerSuggestions.GetPage;

public class Query : IRequest<PageableReadOnlyCollection<IdName<string>?>>, IPageableRequest
{
    public Guid PublisherId { get; set; }

    public string? NameStartsWith { get; set; }

    public uint Page { get; set; }

    public uint? PageCount { get; set; }

    /// <summary>
    /// The page-size bounds and default are explicit interface members, so they can be reached only
    /// through IPageableRequest.
    /// </summary>
    uint IPageableRequest.MinPageCount => 1;

    uint IPageableRequest.MaxPageCount => 100;

    uint IPageableRequest.DefaultPageCount => 5;
}
