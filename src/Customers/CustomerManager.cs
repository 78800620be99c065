/*
 * Applies a partial update to a publisher's customer registration. The model is validated, the
 * matching registration passing NotDeleted is loaded, and only supplied fields overwrite stored
 * ones. Additional information is merged key by key rather than replaced, and a new marketplace
 * email is staged alongside. A single SaveChangesAsync at the end commits both the registration
 * and any new email row, and the saved entity is mapped back to a model.
 */
using FluentValidation;
using Core.Exceptions;
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Customers;

public sealed class CustomerManager : ICustomerManager
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IValidator<CustomerModel> _validator;
    
    public CustomerManager(PublisherBackendDbContext dbContext, IValidator<CustomerModel> validator)
    {
        _dbContext = dbContext;
        _validator = validator;
    }

    public async Task<CustomerModel> UpdateAsync(CustomerModel request, Guid publisherId, CancellationToken ct)
    {
        await _validator.ValidateAndThrowAsync(request, ct);
        var dbCustomer = await _dbContext.CustomerRegistrations.NotDeleted()
            .FirstOrDefaultAsync(x => x.CustomerId == request.CustomerId && x.PublisherId == publisherId, ct);

        if (dbCustomer is null)
        {
            throw new NotFoundException();
        }

        // Null or empty means leave the field unchanged, so this method cannot clear a field.
        if (!string.IsNullOrEmpty(request.Email))
        {
            dbCustomer.Email = request.Email;
        }

        if (!string.IsNullOrEmpty(request.FirstName))
        {
            dbCustomer.FirstName = request.FirstName;
        }

        if (!string.IsNullOrEmpty(request.LastName))
        {
            dbCustomer.LastName = request.LastName;
        }

        // Code and number are written together or not at all. A request with only one of them
        // leaves both stored values as they were.
        if (!string.IsNullOrWhiteSpace(request.PhoneCode) && !string.IsNullOrWhiteSpace(request.PhoneNumber))
        {
            dbCustomer.PhoneCode = request.PhoneCode;
            dbCustomer.PhoneNumber = request.PhoneNumber;
        }
        
        if (request.AdditionalInformation is not null)
        {
            dbCustomer.AdditionalInformation ??= new JObject();
            foreach (var (key, value) in request.AdditionalInformation)
            {
                // The lookup ignores case. With stored {"Plan":"a"} and incoming {"plan":"b"}, the
                // value under "Plan" becomes "b" and the stored key spelling is kept. Keys absent
                // from the request stay untouched.
                if (dbCustomer.AdditionalInformation.GetValue(key, StringComparison.OrdinalIgnoreCase) != null)
                {
                    dbCustomer.AdditionalInformation.GetValue(key, StringComparison.OrdinalIgnoreCase)!.Replace(value);
                }
                else
                {
                    dbCustomer.AdditionalInformation.Add(key, value);
                }
            }
        }

        if (!string.IsNullOrEmpty(request.MarketplaceEmail))
        {
            // A duplicate throws here, before SaveChangesAsync, so none of the field changes above
            // are persisted either.
            await AddMarketplaceEmailAsync(dbCustomer, request.MarketplaceEmail, publisherId, ct);
        }

        dbCustomer.UpdatedAt = DateTime.UtcNow;
        _dbContext.CustomerRegistrations.Update(dbCustomer);
        await _dbContext.SaveChangesAsync(ct);

        return ToModel(dbCustomer);
    }

    private async Task AddMarketplaceEmailAsync(CustomerRegistration dbCustomer, string marketplaceEmail,
        Guid publisherId, CancellationToken ct = default)
    {
        // Duplicates are checked only within this publisher and customer, so the same address
        // under another customer passes.
        var exists = await _dbContext.MarketplacesEmails
            .Where(x => x.PublisherId == publisherId)
            .Where(x => x.CustomerId == dbCustomer.CustomerId)
            .AnyAsync(x => x.Email == marketplaceEmail, ct);
        if (exists)
        {
            throw new FluentValidation.ValidationException(new List<FluentValidation.Results.ValidationFailure>
            {
                new ("email", "duplicate")
            });
        }
        
        // AddAsync only stages the row; the caller's SaveChangesAsync writes it.
        await _dbContext.MarketplacesEmails.AddAsync(new DbMarketplaceEmail
            {
                Id = Guid.NewGuid(),
                PublisherId = publisherId,
                CustomerId = dbCustomer.CustomerId,
                CreatedAt = DateTime.UtcNow,
                Email = marketplaceEmail
            }, ct);
        
    }

    /// <summary>
    /// MarketplaceEmail is not copied back, so the returned model omits it even when one was just
    /// added.
    /// </summary>
    private static CustomerModel ToModel(CustomerRegistration customer)
        => new()
        {
            PublisherId = customer.PublisherId,
            CustomerId = customer.CustomerId,
            Email = customer.Email,
            FirstName = customer.FirstName,
            LastName = customer.LastName,
            PhoneCode = customer.PhoneCode,
            PhoneNumber = customer.PhoneNumber,
            AdditionalInformation = customer.AdditionalInformation
        };
}
