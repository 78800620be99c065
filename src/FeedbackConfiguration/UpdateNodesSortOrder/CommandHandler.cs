/*
 * Shifts the SortOrder values of a node's siblings after an insert, delete or move. Handle loads
 * the nodes that share request.ParentId, leaving out the node itself, sorted by SortOrder. When
 * the parent changed it renumbers them, then checks the request against them with
 * Command.Validator. UpdateSortOrder then adjusts them in memory, and a single SaveChangesAsync
 * call stores them unless SuppressSaveChanges is set.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.UpdateNodesSortOrder;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext;

    public CommandHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var query = _dbContext.CustomerFeedbackNodes
            .Where(x => x.ParentId == request.ParentId && x.Id != request.Id);

        if (request.ParentId.HasValue)
        {
            query = query.Include(cfn => cfn.Children);
        }

        var nodes = await query
            .OrderBy(x => x.SortOrder)
            .ToArrayAsync(cancellationToken);

        // A node arriving from another parent first gets its new siblings renumbered densely, so
        // positions match array indexes before validation: sort orders 2, 5, 9 become 0, 1, 2.
        if (request.IsParentChanged)
        {
            for (int i = 0; i < nodes.Length; i++)
            {
                nodes[i].SortOrder = (uint)i;
            }
        }

        await new Command.Validator(nodes).ValidateAndThrowAsync(request, cancellationToken);

        // With no siblings nothing is shifted and nothing is saved.
        if (nodes.Length != 0)
        {
            UpdateSortOrder(nodes, request.Position, request.OldPosition, request.ChangeType);

            if (!request.SuppressSaveChanges)
            {
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
        }
    }

    /// <summary>
    /// Siblings inside the affected range move by one. Insert at 2 turns 0,1,2,3 into 0,1,3,4;
    /// MoveDown from 1 to 3 turns siblings at 2,3 into 1,2; MoveUp from 3 to 1 turns 1,2 into 2,3.
    /// </summary>
    private void UpdateSortOrder(ICollection<CustomerFeedbackNode> nodes, uint position, uint oldPosition, Command.SortOrderChangeType changeType)
    {
        if (changeType == Command.SortOrderChangeType.Insert)
        {
            foreach (var node in nodes.Where(x => x.SortOrder >= position))
            {
                node.SortOrder++;
            }
        }

        if (changeType == Command.SortOrderChangeType.Delete)
        {
            foreach (var node in nodes.Where(x => x.SortOrder > position))
            {
                node.SortOrder--;
            }
        }

        if (changeType == Command.SortOrderChangeType.MoveDown)
        {
            foreach (var node in nodes.Where(x => x.SortOrder >= oldPosition).Where(x => x.SortOrder <= position))
            {
                node.SortOrder--;
            }
        }

        if (changeType == Command.SortOrderChangeType.MoveUp)
        {
            foreach (var node in nodes.Where(x => x.SortOrder <= oldPosition).Where(x => x.SortOrder >= position))
            {
                node.SortOrder++;
            }
        }
    }
}
