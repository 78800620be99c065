/*
 * Sets a customer's phone code and number on their not-deleted registration for one publisher and
 * stamps the UTC update time. Unlike the broader customer update, exceptions reach the caller, and
 * the save runs only when a registration was found.
 */
using System.Threading;
using System.Threading.Tasks;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts.UpdateCustomer.Phone;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using System;

namespace PublisherBackend.CustomerManagement.UpdateCustomer.Phone;

public sealed class CommandHandler(PublisherBackendDbContext dbContext) : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext = dbContext;

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var customerRegistration = await _dbContext.CustomerRegistrations.NotDeleted()
            .FirstOrDefaultAsync(x => x.PublisherId == request.PublisherId && x.CustomerId == request.CustomerId,
                cancellationToken);

        // An unknown customer or publisher is ignored silently: the handler completes without
        // saving.
        if (customerRegistration != null)
        {
            customerRegistration.PhoneCode = request.PhoneCode;
            customerRegistration.PhoneNumber = request.PhoneNumber;
            customerRegistration.UpdatedAt = DateTime.UtcNow;
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
    }
}
