/*
 * Reports whether the requested customer has a registration under the requested publisher that
 * passes NotDeleted, and wraps that yes or no in a ResultElement.
 */
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts.Customer.CheckIfCustomerExist;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement.Customer.CheckIfCustomerExist;

public class QueryHandler :
    IRequestHandler<Query, ResultElement>
{
    private PublisherBackendDbContext _dbContext;

    public QueryHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// FirstOrDefaultAsync loads at most one matching row, and the null check turns it into the
    /// flag. A registration filtered out by NotDeleted therefore reads as false, the same as one
    /// that never existed.
    /// </summary>
    public async Task<ResultElement> Handle(Query request, CancellationToken ct)
    {
        return new ResultElement(
            await _dbContext.CustomerRegistrations
                    .AsNoTracking()
                    .NotDeleted()
                    .FirstOrDefaultAsync(
                        x =>
                            x.PublisherId == request.PublisherId &&
                            x.CustomerId == request.CustomerId,
                        ct)
            is not null);
    }
}
