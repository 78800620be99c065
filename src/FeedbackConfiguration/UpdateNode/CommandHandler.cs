/*
 * Applies a full set of changes to one stored feedback node and returns its Id. The node is loaded
 * with six levels of children, checked by three validators, and then its sort order is reshuffled
 * through the mediator. Only after that are its fields overwritten and saved. The order matters:
 * UpdateSortOrder compares the stored SortOrder and ParentId with the requested ones, so it must
 * run while the old values are still on the node.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using static PublisherBackend.CustomerManagement.FeedbackConfiguration.UpdateNodesSortOrder.Command;
using static System.DateTime;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.UpdateNode;

public sealed class CommandHandler : IRequestHandler<Command, Guid>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IMediator _mediator;

    public CommandHandler(PublisherBackendDbContext dbContext, IMediator mediator)
    {
        _dbContext = dbContext;
        _mediator = mediator;
    }

    public async Task<Guid> Handle(Command request, CancellationToken cancellationToken)
    {
        Core.Extensions.Check.NotNull(request, nameof(request));
        Core.Extensions.Check.NotNull(request.Changes, nameof(request.Changes));

        // This query is tracked, so the field assignments below are written to the database by
        // SaveChangesAsync.
        var node = await _dbContext.CustomerFeedbackNodes
            .Include(cfn => cfn.Children)!
            .ThenInclude(cfn => cfn.Children)!
            .ThenInclude(cfn => cfn.Children)!
            .ThenInclude(cfn => cfn.Children)!
            .ThenInclude(cfn => cfn.Children)!
            .ThenInclude(cfn => cfn.Children)
            .Where(x => x.Id == request.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (node is null)
        {
            throw new Core.Exceptions.NotFoundException();
        }

        var nodeChanges = request.Changes;

        // Throws FluentValidation's ValidationException when the request fails rules built with
        // the loaded node, and the two validators after it run only if this passes.
        await new Command.Validator(node).ValidateAndThrowAsync(request, cancellationToken);
        NodeDefValidator.Validate(nodeChanges.Type, nodeChanges.Def);
        new NodeDestinationDefValidator().Validate(
            nodeChanges.Type,
            nodeChanges.DestinationType,
            nodeChanges.DestinationDef,
            nodeChanges.ParentId);

        await UpdateSortOrder(node, nodeChanges, cancellationToken);

        node.ParentId = nodeChanges.ParentId;
        node.Type = nodeChanges.Type;
        node.DestinationType = nodeChanges.DestinationType;
        node.SortOrder = nodeChanges.SortOrder;
        node.Def = nodeChanges.Def;
        node.DestinationDef = nodeChanges.DestinationDef;
        // UpdatedAt is stamped with UTC time on every update, even when no other field changed.
        node.UpdatedAt = UtcNow;
        node.IsActive = nodeChanges.IsActive;

        await _dbContext.SaveChangesAsync(cancellationToken);

        return node.Id;
    }

    /// <summary>
    /// Does nothing unless SortOrder or ParentId changes. When the parent changes, the command gets
    /// sortOrder 0 and multiLevelSortOrderChange true. The change type is Increase only when the
    /// new SortOrder is greater, so an unchanged SortOrder under a new parent counts as Reduce.
    /// Example: under the same parent, moving from 2 to 5 sends sortOrder 5, oldSortOrder 2 and
    /// Increase.
    /// </summary>
    private async Task UpdateSortOrder(CustomerFeedbackNode node, Command.NodeChanges nodeChanges, CancellationToken cancellationToken)
    {
        if (node.SortOrder != nodeChanges.SortOrder || node.ParentId != nodeChanges.ParentId)
        {
            await _mediator.Send(new UpdateNodesSortOrder.Command(
                    id: node.Id,
                    parentId: nodeChanges.ParentId,
                    sortOrder: node.ParentId == nodeChanges.ParentId ? nodeChanges.SortOrder : 0,
                    oldSortOrder: node.SortOrder,
                    sortOrderChangeType: nodeChanges.SortOrder > node.SortOrder ? SortOrderChangeType.Increase : SortOrderChangeType.Reduce,
                    multiLevelSortOrderChange: node.ParentId != nodeChanges.ParentId,
                    saveChanges: true),
                cancellationToken);
        }
    }

}
