/*
 * Pages through one publisher's positive balances, optionally filtered to a trimmed currency. Rows
 * are sorted either by the requested field and direction or, by default, by customer then
 * currency. The total is counted after filtering but before paging, so it covers every matching
 * row. Page bounds come from the request's normalized values.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts.Balance.GetPage;
using Core.Contracts;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement.Balance.GetPage;

public class QueryHandler : IRequestHandler<Contracts.Balance.GetPage.Query, PageableReadOnlyCollection<ResultElement>>
{
    private readonly PublisherBackendDbContext _dbContext;

    public QueryHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<PageableReadOnlyCollection<ResultElement>> Handle(Contracts.Balance.GetPage.Query request, CancellationToken cancellationToken)
    {
        var query = _dbContext.CustomerBalances
            .AsNoTracking()
            .Where(x => x.PublisherId == request.PublisherId)
            .Where(x => x.Value > 0);

        if (!string.IsNullOrEmpty(request.Currency))
        {
            query = query.Where(x => x.Currency == request.Currency.Trim());
        }

        // Any sort type other than Value, CreatedAt or UpdatedAt throws ArgumentException. Any
        // direction other than Ascent is treated as descending. Ties in a Value sort are broken by
        // UpdatedAt ascending in both directions.
        if (request.SortBy != null)
        {
            query = request.SortDirection == SortDirection.Ascent
                ? request.SortBy switch
                {
                    SortType.Value => query.OrderBy(x => x.Value).ThenBy(x => x.UpdatedAt),
                    SortType.CreatedAt => query.OrderBy(x => x.CreatedAt),
                    SortType.UpdatedAt => query.OrderBy(x => x.UpdatedAt),
                    _ => throw new ArgumentException()
                }
                : request.SortBy switch
                {
                    SortType.Value => query.OrderByDescending(x => x.Value).ThenBy(x => x.UpdatedAt),
                    SortType.CreatedAt => query.OrderByDescending(x => x.CreatedAt),
                    SortType.UpdatedAt => query.OrderByDescending(x => x.UpdatedAt),
                    _ => throw new ArgumentException()
                };
        }
        else
        {
            // With no requested sort, rows are ordered by customer id and then currency, giving
            // the paging a fixed order.
            query = query.OrderBy(x => x.CustomerId).ThenBy(x => x.Currency);
        }

        var totalCount = await query.CountAsync(cancellationToken);

        // Pages start at zero: Skip takes page * pageCount, so page 2 with a pageCount of 30 skips
        // 60 rows and takes the next 30.
        var (page, pageCount) = request.GetNormalizedValues();

        query = query
            .Skip((int)(page * pageCount))
            .Take((int)pageCount);

        var items = await query.ToListAsync(cancellationToken);

        return new PageableReadOnlyCollection<ResultElement>(totalCount, items.Select(x => new ResultElement(x.CustomerId, x.PublisherId, x.Currency, x.CreatedAt, x.UpdatedAt, x.Value, x.Storno)));
    }
}
