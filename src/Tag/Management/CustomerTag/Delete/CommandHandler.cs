/*
 * Soft-deletes a customer's tag assignments. It loads the non-deleted rows for the publisher,
 * customer and given tag ids, stamps each one with the current UTC time and the deleting user, and
 * saves them all in a single call.
 */
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement.Tag.Management.CustomerTag.Delete;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext;

    public CommandHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // Tag ids that have no live assignment are not loaded, so they are skipped without an
        // error.
        var tags = await _dbContext.CustomerTags.NotDeleted()
            .Where(x => x.PublisherId == request.PublisherId && x.CustomerId == request.CustomerId &&
                        request.TagIds.Contains(x.TagId)).ToListAsync(cancellationToken);

        foreach (var tag in tags)
        {
            tag.DeletedAt = DateTime.UtcNow;
            tag.DeletedBy = request.DeletedBy;
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
