/*
 * Request for a page of feedback nodes under an optional parent, with children on demand. The
 * answer is a lighter shape than the configuration Node, with the id given as a string.
 */
using Core.Contracts;
using MediatR;
using Newtonsoft.Json.Linq;
using PublisherBackend.Platform.Contracts.Retailer;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Feedback.GetNodesPage;

public sealed record Query(Guid? ParentId, bool IncludeChildren, bool IsAuthenticated)
    : IRequest<IPageableReadOnlyCollection<BasicNode>>;

public sealed record BasicNode(
    string Id,
    IdNameDto? Parent,
    CustomerFeedbackNodeType Type,
    JObject Def,
    IReadOnlyCollection<BasicNode>? Children);
