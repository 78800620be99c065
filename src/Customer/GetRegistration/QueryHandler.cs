/*
 * Fetches a customer's registration for a publisher that passes NotDeleted and copies its fields
 * into a ResultElement. It returns null rather than throwing when no such registration exists.
 */
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts.Customer.GetRegistration;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using ResultElement = PublisherBackend.CustomerManagement.Contracts.Customer.GetRegistration.ResultElement;

namespace PublisherBackend.CustomerManagement.Customer.GetRegistration;

public class QueryHandler :
    IRequestHandler<Query, ResultElement?>
{
    private PublisherBackendDbContext _dbContext;

    public QueryHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<ResultElement?> Handle(Query request, CancellationToken cancellationToken)
    {
        // AsNoTracking suits a read-only lookup because the entity is only copied, never saved. If
        // several rows match, whichever one the database returns first is used.
        CustomerRegistration? c = await _dbContext.CustomerRegistrations
                                          .AsNoTracking()
                                          .NotDeleted()
                                          .FirstOrDefaultAsync(
                                              x =>
                                                  x.PublisherId == request.PublisherId &&
                                                  x.CustomerId == request.CustomerId,
                                              cancellationToken);

        // The fields are passed by position, so their order must match the parameter order of the
        // ResultElement constructor. A column added to CustomerRegistration reaches callers only
        // once it is added both there and here.
        return c is null
            ? null
            : new ResultElement(
                c.Id,
                c.PublisherId,
                c.CustomerId,
                c.QueryParameters,
                c.FirstName,
                c.LastName,
                c.IsEmailVerified,
                c.PhoneCode,
                c.PhoneNumber,
                c.Email,
                c.AgreesOnPersonalDataProcess,
                c.AgreesOnLoyalty,
                c.AgreesOnAdvertisements,
                c.AdditionalInformation,
                c.CreatedAt,
                c.UpdatedAt);
    }
}
