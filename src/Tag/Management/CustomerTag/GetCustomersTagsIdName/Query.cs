/*
 * Query for the tags of several customers as id-name pairs, keyed by customer id.
 */
using Core.Contracts;
using MediatR;

namespace PublisherBackend.CustomerManagement.Tag.Management.CustomerTag.GetCustomersTagsIdName;

public sealed record Query(Guid PublisherId, string[] CustomerIds) : IRequest<Dictionary<string, List<IdName>>>;
