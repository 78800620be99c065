/*
 * Returns the direct children of request.ParentId, ordered by SortOrder and read without change
 * tracking. Each child comes with up to six further levels of Children loaded eagerly. The list is
 * passed through SortRecursive and mapped with Node.FromStorageEntity. TotalCount comes from a
 * second, separate count query over the same filter.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Extentions;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using static System.Collections.Immutable.ImmutableArray;
using Core.Contracts;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.GetNodesPage;

public sealed class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<Node>>
{
    private readonly PublisherBackendDbContext _dbContext;
    public QueryHandler(PublisherBackendDbContext dbContext) => _dbContext = dbContext;

    public async Task<PageableReadOnlyCollection<Node>> Handle(Query request, CancellationToken cancellationToken)
    {
        // Include plus five ThenInclude calls load Children six levels below each returned node,
        // and deeper descendants are not fetched by this query.
        IQueryable<CustomerFeedbackNode> query = _dbContext.CustomerFeedbackNodes.AsQueryable().AsNoTracking()
            .Where(cfn => cfn.ParentId == request.ParentId)
            .Include(cfn => cfn.Children)
            .ThenInclude(cfn => cfn.Children)
            .ThenInclude(cfn => cfn.Children)
            .ThenInclude(cfn => cfn.Children)
            .ThenInclude(cfn => cfn.Children)
            .ThenInclude(cfn => cfn.Children)
            .OrderBy(cp => cp.SortOrder);

        query = query.OrderBy(cfn => cfn.SortOrder);

        var nodes = await query.ToListAsync(cancellationToken);

        return new PageableReadOnlyCollection<Node>
        {
            TotalCount = (uint)await query.CountAsync(cancellationToken),
            Items = nodes.SortRecursive().Select(Node.FromStorageEntity).ToImmutableArray()
        };
    }
}
