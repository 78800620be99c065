/*
 * Reads one customer's registration with a publisher, skipping rows the NotDeleted filter removes.
 * The row comes with its source option, that option's campaign links and their campaigns.
 */
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Registration;

public sealed class CustomerRegistrationRetriever(PublisherBackendDbContext dbContext) : ICustomerRegistrationRetriever
{
    /// <summary>
    /// FirstOrDefaultAsync gives null when no row matches, even though the declared type is not
    /// nullable. The result is untracked, so this context does not save changes made to it.
    /// </summary>
    public Task<CustomerRegistration> Get(string customerId, Guid publisherId, CancellationToken ct = default) =>
        dbContext.CustomerRegistrations
            .NotDeleted()
            .AsNoTracking()
            .Include(x => x.CustomerSourceOption)
            .ThenInclude(x => x.CustomerSourceOptionCampaigns)
            .ThenInclude(x => x.Campaign)
            .FirstOrDefaultAsync(x => x.PublisherId == publisherId && x.CustomerId == customerId, ct);
}
