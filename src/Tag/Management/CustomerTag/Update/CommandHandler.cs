/*
 * Brings a customer's set of live tags in line with the requested tag ids. It loads the current
 * tags, computes which to add and which to remove, and sends a Create command and a Delete command
 * through the mediator. All of this runs in one database transaction that is committed only after
 * saving.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Extensions;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Tag.Management.CustomerTag.Create;
using PublisherBackend.CustomerManagement.Tag.Management.CustomerTag.Delete;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement.Tag.Management.CustomerTag.Update;

public sealed class CommandHandler(PublisherBackendDbContext dbContext, IMediator mediator) : AsyncRequestHandler<Command>
{
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // Soft-deleted rows are excluded, so a tag that was deleted earlier counts as absent and
        // is sent to Create again.
        var customerTags = await dbContext.CustomerTags
            .NotDeleted()
            .Where(x => x.PublisherId == request.PublisherId && x.CustomerId == request.CustomerId)
            .ToListAsync(cancellationToken);

        // Example: existing tags {1, 2} and requested {2, 3} give tagsToDelete {1} here and
        // tagsToAdd {3} below. An empty TagIds removes every live tag.
        var tagsToDelete = customerTags
            .Where(x => !request.TagIds.Contains(x.TagId))
            .Select(t => t.TagId)
            .ToImmutableList();

        var tagsToAdd = request.TagIds
            .Where(x => !customerTags.Select(ct => ct.TagId).Contains(x))
            .ToImmutableList();

        using var transaction = await dbContext.Database.BeginTransactionAsync();
        try
        {
            // Each command is sent only when its list is non-empty, so an unchanged set sends
            // neither command.
            if (tagsToAdd.NotEmpty())
            {
                var command = new Create.Command(request.PublisherId, request.CustomerId, tagsToAdd,
                    request.UpdatedBy);
                await mediator.Send(command, cancellationToken);
            }

            if (tagsToDelete.NotEmpty())
            {
                var command = new Delete.Command(request.PublisherId, request.CustomerId, tagsToDelete,
                    request.UpdatedBy);
                await mediator.Send(command, cancellationToken);
            }

            // Changes tracked by this context are saved before the commit, so they become part of
            // the same transaction.
            await dbContext.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch (Exception)
        {
            // Any exception, including cancellation, rolls back the whole update and is rethrown
            // to the caller.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }
}
