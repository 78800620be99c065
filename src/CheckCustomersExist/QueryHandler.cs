/*
 * Answers whether every requested customer id has a registration under the given publisher that
 * passes NotDeleted. It counts the matching rows in the database and compares that count with the
 * number of ids supplied.
 */
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts.CheckCustomersExist;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement.CheckCustomersExist;

public class QueryHandler : IRequestHandler<Query, bool>
{
    private readonly PublisherBackendDbContext _dbContext;

    public QueryHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<bool> Handle(Query request, CancellationToken cancellationToken)
    {
        var result = await _dbContext.CustomerRegistrations
            .AsNoTracking()
            .NotDeleted()
            .Where(x => x.PublisherId == request.PublisherId && request.Ids.Contains(x.CustomerId))
            .CountAsync(cancellationToken);

        // An empty id list gives 0 == 0 and so returns true. Duplicate ids can make this false:
        // ids [a, a] with one row for a give 1 != 2.
        return result == request.Ids.Count();
    }
}
