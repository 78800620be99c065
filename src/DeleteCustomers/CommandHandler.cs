/*
 * Soft-deletes a publisher's customer registrations whose customer ids are in the request, then
 * sends commands to remove each deleted customer's tokens and communications, and logs any
 * requested ids that were not matched. Only registrations that are not already deleted are loaded,
 * so customers deleted earlier get no follow-up commands and count as not found.
 */
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PublisherBackend.CustomerManagement.Contracts.DeleteCustomers;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.Storage;
using PublisherBackend.TokenRetriever.Contracts;

namespace PublisherBackend.CustomerManagement.DeleteCustomers;

public class CommandHandler: AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IMediator _mediator;
    private readonly ILogger<CommandHandler> _logger;
    
    public CommandHandler(
        PublisherBackendDbContext dbContext,
        IMediator mediator,
        ILogger<CommandHandler> logger)
    {
        _dbContext = dbContext;
        _mediator = mediator;
        _logger = logger;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // One timestamp is taken up front so every row in the batch gets the same DeletedAt and
        // UpdatedAt.
        var utcNow = DateTime.UtcNow;
        var entities = await _dbContext.CustomerRegistrations
            .NotDeleted()
            .Where(x => x.PublisherId == request.PublisherId)
            .Where(x => request.CustomersIds.Contains(x.CustomerId))
            .ToListAsync(cancellationToken);

        foreach (var entity in entities)
        {
            entity.DeletedAt = utcNow;
            entity.UpdatedAt = utcNow;
        }
        
        // A single save marks all rows deleted before any follow-up command runs, so a failing
        // Send leaves the registrations deleted.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Both commands get the default token, so cancelling the request does not cancel them.
        foreach (var entity in entities)
        {
            // Delete customer tokens
            await _mediator.Send(new DeleteCustomerTokens.Command(entity.CustomerId, entity.PublisherId), default);
            
            // Delete customer communications
            await _mediator.Send(new DeleteCustomerCommunications.Command(entity.PublisherId, entity.CustomerId), default);
        }

        // The counts can also differ when the request repeats an id: for ids [a, a] with a
        // matched, the counts are 2 and 1 and the logged list is empty.
        if (request.CustomersIds.Length != entities.Count)
        {
            _logger.LogInformation("Customers ids {CustomersIds} were not found in CustomerRegistrations to delete for publisher {PublisherId}.",
                request.CustomersIds.Where(x => !entities.Select(e => e.CustomerId).Contains(x)),
                request.PublisherId);
        }
    }
}
