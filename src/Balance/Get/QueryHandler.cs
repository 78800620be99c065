/*
 * Returns one customer's balances for a publisher, keeping only rows with a positive value. When a
 * currency is given, only rows with that trimmed currency are kept. The rows are mapped into
 * Balance records wrapped in a ResultElement.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts.Balance.Get;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement.Balance.Get;

public class QueryHandler : IRequestHandler<Contracts.Balance.Get.Query, ResultElement>
{
    private readonly PublisherBackendDbContext _dbContext;

    public QueryHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }
    
    public async Task<ResultElement> Handle(Contracts.Balance.Get.Query request, CancellationToken cancellationToken)
    {
        var query = _dbContext.CustomerBalances
            .AsNoTracking()
            .Where(x => x.PublisherId == request.PublisherId && x.CustomerId == request.CustomerId)
            .Where(x => x.Value > 0);

        // A null or empty currency means all currencies. A whitespace-only value such as " " is
        // not empty, so it is trimmed to "" and filtered on that.
        if (!string.IsNullOrEmpty(request.Currency))
        {
            query = query.Where(x => x.Currency == request.Currency.Trim());
        }

        var items = await query
            .ToListAsync(cancellationToken);

        return new ResultElement(items.Select(x => new Balance(x.CustomerId, x.PublisherId, x.Currency, x.CreatedAt, x.UpdatedAt, x.Value, x.Storno)).ToList());
    }
}
