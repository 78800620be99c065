/*
 * Query for a page of configuration nodes by parent id.
 */
using Core.Contracts;
using MediatR;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.GetNodesPage;

public sealed record Query(Guid? ParentId) : IRequest<PageableReadOnlyCollection<Node>>;
