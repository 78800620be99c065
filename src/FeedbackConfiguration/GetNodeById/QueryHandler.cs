/*
 * Reads one feedback node by id without change tracking, together with its parent and six nested
 * levels of children, and maps it to a Node; an unknown id throws NotFoundException.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using Core.Exceptions;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.GetNodeById;

public sealed class QueryHandler : IRequestHandler<Query, Node>
{
    private readonly PublisherBackendDbContext _dbContext;

    public QueryHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<Node> Handle(Query request, CancellationToken cancellationToken)
    {
        // AsNoTracking leaves the loaded entities untracked by the context, so nothing read here
        // is saved by a later SaveChanges.
        var result = await _dbContext.CustomerFeedbackNodes
            .AsNoTracking()
            .Include(cfn => cfn.Parent)
            .Where(cfn => cfn.Id == request.Id)
            .Include(cfn => cfn.Children).ThenInclude(c => c.Children)
            .ThenInclude(c => c.Children).ThenInclude(c => c.Children)
            .ThenInclude(c => c.Children).ThenInclude(c => c.Children)
            .OrderBy(cfn => cfn.SortOrder)
            .SingleOrDefaultAsync();

        if (result == null) throw new NotFoundException();

        return Node.FromStorageEntity(result);
    }
}
