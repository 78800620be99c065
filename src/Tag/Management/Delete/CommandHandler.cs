/*
 * Soft-deletes one tag of a publisher by stamping timestamps rather than removing rows. It loads
 * the tag together with its live customer links and live campaign links, marks all of them deleted
 * at a single shared instant, and saves once.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Exceptions;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts.Tag.Management.Delete;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement.Tag.Management.Delete;

public sealed class CommandHandler(PublisherBackendDbContext dbContext) : AsyncRequestHandler<Command>
{
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var utcNow = DateTime.UtcNow;

        // The filtered Includes load only links that are not yet deleted, so earlier deletion
        // stamps keep their original time.
        var tag = await dbContext.Tags
            .NotDeleted()
            .Include(x => x.CustomerTags.Where(ct => ct.DeletedAt == null))
            .Include(x => x.CampaignCustomerTags.Where(cct => cct.DeletedAt == null))
            .FirstOrDefaultAsync(x => x.Id == request.Id && x.PublisherId == request.PublisherId, cancellationToken)
            ?? throw new NotFoundException();
            
        tag.UpdatedAt = utcNow;
        tag.DeletedAt = utcNow;
        tag.UpdatedBy = request.DeletedBy;

        foreach (var customerTag in tag.CustomerTags)
        {
            customerTag.DeletedAt = utcNow;
            customerTag.DeletedBy = request.DeletedBy;
        }
        
        // Campaign links get only DeletedAt, with no DeletedBy.
        foreach (var campaignCustomerTag in tag.CampaignCustomerTags)
        {
            campaignCustomerTag.DeletedAt = utcNow;
        }

        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
