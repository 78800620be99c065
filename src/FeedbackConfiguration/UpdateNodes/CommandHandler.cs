/*
 * Sets the active flag on each requested feedback node and its loaded descendants, then commits
 * everything with one save. Handle loops over the ids, SwitchNodeActivation loads each node's
 * child tree and marks it for update, and the recursive helper sets flags and counts visited
 * nodes.
 */
using Core.Contracts;
using Core.Extensions;
using PublisherBackend.Storage;
using Microsoft.EntityFrameworkCore;
using MediatR;
using PublisherBackend.Storage.Models;


namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.UpdateNodes;

public sealed class CommandHandler : IRequestHandler<Command, TotalAndAffectedCounts>
{
    private readonly PublisherBackendDbContext _dbContext;

    public CommandHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<TotalAndAffectedCounts> Handle(Command request, CancellationToken cancellationToken)
    {
        request.NotNull(nameof(request));
        request.Ids.NotNull(nameof(request.Ids));

        // An empty id list returns zero counts without querying or saving.
        if (request.Ids.Length == 0)
        {
            return new TotalAndAffectedCounts();
        }

        var result = new TotalAndAffectedCounts
        {
            TotalCount = (uint)request.Ids.Length
        };

        // A duplicate id is counted twice in both totals, and an id with no matching node adds
        // nothing to AffectedCount.
        foreach (var nodeId in request.Ids)
        {
            var affectedCount = await SwitchNodeActivation(nodeId, request.Changes.IsActive);

            result.AffectedCount += affectedCount;
        }

        // This single save persists every node changed in the loop.
        await _dbContext.SaveChangesAsync(cancellationToken);
        return result;
    }

    private async Task<uint> SwitchNodeActivation(Guid id, bool isActive)
    {
        // Children are eagerly loaded six levels below the requested node.
        var changed = await _dbContext.CustomerFeedbackNodes
            .Include(c => c.Children)
            .ThenInclude(cfn => cfn.Children)
            .ThenInclude(cfn => cfn.Children)
            .ThenInclude(cfn => cfn.Children)
            .ThenInclude(cfn => cfn.Children)
            .ThenInclude(cfn => cfn.Children)
            .FirstOrDefaultAsync(c => c.Id == id);

        if (changed is null)
        {
            return 0;
        }

        var changeCount = SwitchNodeActivationRecursive(changed, isActive);

        _dbContext.Update(changed);

        return changeCount;
    }

    private uint SwitchNodeActivationRecursive(CustomerFeedbackNode node, bool isActivate)
    {
        node.IsActive = isActivate;
        // Counts this node plus every descendant reached, whether or not its flag changed; a node
        // with two leaf children returns 3.
        uint changeCount = 1;

        foreach (var child in node.Children)
        {
            child.IsActive = isActivate;
            changeCount += SwitchNodeActivationRecursive(child, isActivate);
        }

        return changeCount;
    }

}
