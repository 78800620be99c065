/*
 * Returns the active feedback nodes under one parent, with their subtrees when asked for. Rows are
 * loaded in one query. Anonymous callers then lose nodes not marked visible, every level is sorted
 * by SortOrder, and the result is mapped to BasicNode trees. Visibility passes down the tree: a
 * node without its own flag inherits the nearest ancestor's.
 */
using System.Collections.Immutable;
using Core.Contracts;
using PublisherBackend.CustomerManagement.Extentions;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

using Microsoft.EntityFrameworkCore;
using MediatR;

namespace PublisherBackend.CustomerManagement.Feedback.GetNodesPage;

public sealed class QueryHandler
    : IRequestHandler<Query, IPageableReadOnlyCollection<BasicNode>>
{
    private readonly PublisherBackendDbContext _dbContext;

    public QueryHandler(
        PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IPageableReadOnlyCollection<BasicNode>> Handle(
        Query request,
        CancellationToken ct)
    {
        var items = _dbContext
            .CustomerFeedbackNodes
            .AsQueryable()
            .AsNoTracking()
            .Where(cfn => cfn.ParentId == request.ParentId)
            .Where(c => c.IsActive);

        // Children are eager-loaded to six levels below the queried nodes; deeper descendants are
        // not loaded by this query.
        if (request.IncludeChildren)
                     items = items
            .Include(cfn => cfn.Children)!
            .ThenInclude(cfn => cfn.Children)!
            .ThenInclude(cfn => cfn.Children)!
            .ThenInclude(cfn => cfn.Children)!
            .ThenInclude(cfn => cfn.Children)!
            .ThenInclude(cfn => cfn.Children)!
            .OrderBy(cfn => cfn.SortOrder);

        items = items
            .OrderBy(cfn => cfn.SortOrder);

        var itemsArray = await items.ToListAsync(ct);

        var filteredItems = FilterByAnonymity(itemsArray, request.IsAuthenticated);

        var sortedItems = SortRecursive(filteredItems);

        var nodes = sortedItems
            .Select(StorageEntityToNode)
            .ToImmutableArray();

        // The total count equals the number of top-level nodes, so the whole set is returned as
        // one page.
        return new PageableReadOnlyCollection<BasicNode>(nodes.Length, nodes);
    }

    /// <summary>
    /// Each node's Children is replaced by a sorted array at once, while the top level stays lazy
    /// until the caller enumerates it.
    /// </summary>
    private static IEnumerable<CustomerFeedbackNode> SortRecursive(IEnumerable<CustomerFeedbackNode> nodes)
    {
        foreach (var node in nodes.OrderBy(x => x.SortOrder))
        {
            if (node.Children != null)
                node.Children = SortRecursive(node.Children).ToImmutableArray();

            yield return node;
        }
    }

    private static IEnumerable<CustomerFeedbackNode> FilterByAnonymity(
        IEnumerable<CustomerFeedbackNode> nodes,
        bool isAuthenticated,
        bool? upperLevelVisibility = null)
    {
        foreach (var node in nodes)
        {
            // For example, a parent flagged true and a child without a flag leave the child
            // visible to anonymous callers; a child flagged false stays hidden.
            var visibleToAnonymous = node.Def.Value<bool?>("isVisibleToAnonymous");

            // Children are filtered before the authentication check, so for authenticated callers
            // they are rebuilt too, though nothing is dropped.
            if (node.Children is not null)
                node.Children = FilterByAnonymity(node.Children, isAuthenticated, visibleToAnonymous ?? upperLevelVisibility).ToImmutableArray();

            if (isAuthenticated)
            {
                yield return node;
                continue;
            }

            // With no flag on the node or on any ancestor, the node is hidden from anonymous
            // callers.
            var isVisible = visibleToAnonymous ?? upperLevelVisibility ?? false;

            // A hidden node is not yielded, so its whole subtree disappears, including descendants
            // flagged visible.
            if (isVisible)
                yield return node;
        }
    }

    /// <summary>
    /// Children are mapped recursively, and a node whose Children is null keeps null rather than an
    /// empty array.
    /// </summary>
    private static BasicNode StorageEntityToNode(CustomerFeedbackNode node)
        => new(
            node.Id.ToString("N"), // Чтобы поиск Id был более "прямым"
            node.Parent is not null
                ? new PublisherBackend.Platform.Contracts.Retailer.IdNameDto
                {
                    Id = node.Parent.Id,
                    Name = node.Parent.GetNodeTitle()
                }
                : null,
            node.Type,
            node.Def,
            node.Children?.Select(StorageEntityToNode).ToImmutableArray());
}
