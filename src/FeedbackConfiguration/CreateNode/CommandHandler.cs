/*
 * Creates a feedback configuration node after three validation passes and returns its new id.
 * Before the node is saved, a sort-order update command is sent through the mediator so the new
 * node's position can be made room for among its siblings. The node is then added and saved in one
 * SaveChanges call.
 */
#region

using FluentValidation;
using MediatR;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

#endregion

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.CreateNode;

public sealed class CommandHandler(PublisherBackendDbContext dbContext, IMediator mediator)
    : IRequestHandler<Command, Guid>
{
    private readonly PublisherBackendDbContext _dbContext = dbContext;
    private readonly IMediator _mediator = mediator;

    public async Task<Guid> Handle(Command request, CancellationToken cancellationToken)
    {
        // Validation runs before anything is built, and any failure throws, so nothing is sent or
        // stored for an invalid request.
        await new Command.Validator().ValidateAndThrowAsync(request, cancellationToken);
        Validators.NodeDefValidator.Validate(request.Type, request.Def);
        new Validators.NodeDestinationDefValidator().Validate(
            request.Type,
            request.DestinationType,
            request.DestinationDef,
            request.ParentId);

        // Reading the clock once gives CreatedAt and UpdatedAt the same value.
        var now = DateTime.UtcNow;
        var model = new CustomerFeedbackNode
        {
            Id = Guid.NewGuid(),
            CreatedAt = now,
            UpdatedAt = now,
            ParentId = request.ParentId,
            Type = request.Type,
            Def = request.Def,
            SortOrder = request.SortOrder,
            DestinationType = request.DestinationType,
            DestinationDef = request.DestinationDef,
            IsActive = request.IsActive,
            PublisherId = request.PublisherId
        };

        // The requested sort order is passed as both the old and the new position, with change
        // type Add, using the id of a node that is not yet saved.
        await _mediator.Send(
            new UpdateNodesSortOrder.Command(
                model.Id,
                request.ParentId,
                request.SortOrder,
                request.SortOrder,
                UpdateNodesSortOrder.Command.SortOrderChangeType.Add,
                false,
                true),
            cancellationToken);

        // The node is only saved after the sort-order command returns, so an exception there
        // leaves the node unsaved.
        await _dbContext.CustomerFeedbackNodes.AddAsync(model, cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return model.Id;
    }
}
