/*
 * MediatR request for a page of id/name pairs for a publisher, optionally narrowed by a name
 * prefix. Page size bounds of 1 to 100, defaulting to 30, are declared only through explicit
 * IPageableRequest members.
 */
using Core.Contracts;
using MediatR;
using System.Linq.Expressions;

namespace PublisherBackend.CustomerManagement.Tag.Management.GetSuggestions;

public class Query : IRequest<PageableReadOnlyCollection<IdName>>, IPageableRequest
{
    public Guid PublisherId { get; set; }
    public string? NameStartsWith { get; set; }
    public uint Page { get; set; }
    public uint? PageCount { get; set; }
    uint IPageableRequest.MinPageCount => 1;
    uint IPageableRequest.MaxPageCount => 100;
    uint IPageableRequest.DefaultPageCount => 30;
}
