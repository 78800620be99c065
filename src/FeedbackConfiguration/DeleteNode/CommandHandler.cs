/*
 * Deletes a feedback node with its loaded descendants. The node is read with six nested levels of
 * children, and an unknown id throws NotFoundException. A Delete-type sort-order command then goes
 * through the mediator, and the node plus every descendant from the recursive walk are removed and
 * saved in one call.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Core.Exceptions;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.DeleteNode;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IMediator _mediator;

    public CommandHandler(
        PublisherBackendDbContext dbContext,
        IMediator mediator)
    {
        _dbContext = dbContext;
        _mediator = mediator;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // Each ThenInclude loads one more level of children, so the tree is filled in down to six
        // levels below the node.
        var node = await _dbContext.CustomerFeedbackNodes.Include(x => x.Children).ThenInclude(x=>x.Children).ThenInclude(x=>x.Children).ThenInclude(x=>x.Children).ThenInclude(x=>x.Children).ThenInclude(x=>x.Children)
            .Where(cfn => cfn.Id == request.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (node == null) throw new NotFoundException();

        // This is sent before anything is removed, with the node's current SortOrder passed as
        // both values.
        var command = new UpdateNodesSortOrder.Command(node.Id, node.ParentId, node.SortOrder, node.SortOrder,
                                                       UpdateNodesSortOrder.Command.SortOrderChangeType.Delete);
        await _mediator.Send(command, cancellationToken);

        if (node.Children != null)
        {
            var nodesToDelete = GetChildren(node.Children).ToArray();
            _dbContext.CustomerFeedbackNodes.RemoveRange(nodesToDelete);
        }

        _dbContext.CustomerFeedbackNodes.Remove(node);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Walks the tree depth first and yields each node after its descendants; for A with child B it
    /// yields B, then A.
    /// </summary>
    IEnumerable<CustomerFeedbackNode> GetChildren(IEnumerable<CustomerFeedbackNode> nodes)
    {
        foreach (var node in nodes)
        {
            if (node.Children != null)
            {
                foreach (var child in GetChildren(node.Children))
                {
                    yield return child;
                }
            }
            
            yield return node;
        }
    }
}
