/*
 * Copies a customer's new phone code, phone number and email onto their not-deleted registration
 * for one publisher and stamps the UTC update time. Any exception from the lookup or the save is
 * caught and logged. The caller receives Unit either way and cannot tell whether anything was
 * written.
 */
using System.Threading;
using System.Threading.Tasks;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PublisherBackend.CustomerManagement.Contracts.UpdateCustomer;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using System;

namespace PublisherBackend.CustomerManagement.UpdateCustomer;

public sealed class CommandHandler(
    PublisherBackendDbContext dbContext,
    ILogger<CommandHandler> logger) : IRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext = dbContext;
    private readonly ILogger<CommandHandler> _logger = logger;

    public async Task<Unit> Handle(Command request, CancellationToken cancellationToken)
    {
        try
        {
            var customerRegistration = await _dbContext.CustomerRegistrations.NotDeleted()
                .FirstOrDefaultAsync(x => x.PublisherId == request.PublisherId && x.CustomerId == request.CustomerId,
                    cancellationToken);

            // A missing registration is not an error: nothing is modified, and the following save
            // has no changes to write.
            if (customerRegistration != null)
            {
                // Values are copied without null checks, so whatever the command carries,
                // including null, replaces the stored value.
                customerRegistration.PhoneCode = request.PhoneCode;
                customerRegistration.PhoneNumber = request.PhoneNumber;
                customerRegistration.Email = request.Email;
                customerRegistration.UpdatedAt = DateTime.UtcNow;
            }

            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (Exception e)
        {
            // The exception is supplied as a message-template argument filling {Exception}, not as
            // the logger's exception parameter.
            _logger.LogError("Exception while updating customer '{customerId}' for publisher '{publisherId}'. {Exception}", request.CustomerId, request.PublisherId, e);
        }

        return Unit.Value;
    }
}
