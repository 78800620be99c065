/*
 * Requests one page of a publisher's tags, optionally filtered by name prefix and by linked
 * customer. The GetPage QueryHandler answers it and turns Page and PageCount into a page and size
 * through GetNormalizedValues.
 */
using Core.Contracts;
using MediatR;
using PublisherBackend.CustomerManagement.Contracts.Tag.Management;

namespace PublisherBackend.CustomerManagement.Tag.Management.GetPage;

public class Query : IRequest<PageableReadOnlyCollection<Contracts.Tag.Management.Tag>>, IPageableRequest
{
    public Guid PublisherId { get; set; }

    public string? NameStartsWith { get; set; }

    public string? CustomerId { get; set; }

    public uint Page { get; set; }

    public uint? PageCount { get; set; }

    uint IPageableRequest.MinPageCount => 10;

    uint IPageableRequest.MaxPageCount => 100;

    uint IPageableRequest.DefaultPageCount => 30;
}
