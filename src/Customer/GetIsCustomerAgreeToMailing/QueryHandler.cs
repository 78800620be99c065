/*
 * Finds a customer's registration for a publisher that passes NotDeleted and reads an
 * isAgreeToMailing entry from the JSON in its AdditionalInformation. It throws NotFoundException
 * when there is no registration, so callers always get either a consent flag or an exception.
 */
using Core.Exceptions;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.Contracts.Customer.GetIsCustomerAgreeToMailing;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Customer.GetIsCustomerAgreeToMailing;

public sealed class QueryHandler :
    IRequestHandler<Query, ResultElement>
{
    private PublisherBackendDbContext _dbContext;

    public QueryHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<ResultElement> Handle(Query request, CancellationToken ct)
    {
        CustomerRegistration c = await _dbContext.CustomerRegistrations
                                         .AsNoTracking()
                                         .NotDeleted()
                                         .FirstOrDefaultAsync(
                                             x => x.PublisherId == request.PublisherId &&
                                                  x.CustomerId == request.CustomerId,
                                             ct)
                              ?? throw new NotFoundException();

        // The value is read as a string and then parsed, so a JSON true and the text "True" both
        // give true. A null AdditionalInformation or a missing key gives a null string, which
        // TryParse rejects.
        bool isValueBool =
            bool.TryParse(c.AdditionalInformation?["isAgreeToMailing"]?.Value<string>(), out bool isAgree);

        // a missing or non-boolean value defaults to true
        return new ResultElement(isValueBool ? isAgree : true);
    }
}
