/*
 * Upserts customer properties in the local database after first notifying the platform, and lists
 * a customer's properties back. The platform call runs first, so if it throws, nothing is saved
 * locally. Rows are found by the id that the id provider returns for the publisher, customer and
 * key, and every query also filters by publisher.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Core.CustomerProperties.Storage;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.CustomerProperties.Requests;
using PublisherBackend.Storage;
using Core.CustomerProperties;

namespace PublisherBackend.CustomerManagement.CustomerProperties;

public class PropertyManager : IPropertyManager
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IPlatformCustomerPropertiesSender _platformPropertiesSender;
    private readonly ICustomerPropertyIdProvider _idProvider;

    // ReSharper disable once ConvertToPrimaryConstructor
    public PropertyManager(
        PublisherBackendDbContext dbContext,
        IPlatformCustomerPropertiesSender platformPropertiesSender,
        ICustomerPropertyIdProvider idProvider)
    {
        _dbContext = dbContext;
        _platformPropertiesSender = platformPropertiesSender;
        _idProvider = idProvider;
    }
    
    public async Task CreateOrUpdate(CreateRequest request, Guid publisherId, CancellationToken ct = default)
    {
        await _platformPropertiesSender.CreateOrUpdate(publisherId, request.CustomerId, request.Key);
        // The same publisher, customer and key are passed here each time. An update therefore
        // finds its row only if the provider returns the id that an earlier create stored.
        var id = _idProvider.Get(publisherId, request.CustomerId, request.Key);
        
        var existing = await _dbContext
            .CustomersProperties
            .FirstOrDefaultAsync(x => x.Id == id && x.PublisherId == publisherId, ct);

        // The update path changes only Value and UpdatedAt. CreatedAt and Key stay as first
        // written, which keeps the GetAll ordering stable.
        if (existing != null)
        {
            existing.Value = request.Value;
            existing.UpdatedAt = DateTime.UtcNow;
            await _dbContext.SaveChangesAsync(ct);
            return;
        }

        await _dbContext.CustomersProperties.AddAsync(new StoredCustomerProperty
        {
            Id = id,
            PublisherId = publisherId,
            CustomerId = request.CustomerId,
            Key = request.Key,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            Value = request.Value
        }, ct);
        
        await _dbContext.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyCollection<CustomerPropertiesDto>> GetAll(string customerId, Guid publisherId, CancellationToken ct = default)
    {
        // This is a read-only query without change tracking; a customer with no properties yields
        // an empty list rather than null.
        return await _dbContext.CustomersProperties
            .AsNoTracking()
            .Where(x => x.CustomerId == customerId && x.PublisherId == publisherId)
            .OrderBy(x => x.CreatedAt)
            .Select(x => new CustomerPropertiesDto { Key = x.Key, Value = x.Value, CreatedAt = x.CreatedAt })
            .ToListAsync(ct);
    }
}
