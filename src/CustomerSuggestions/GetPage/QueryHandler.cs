/*
 * Returns one page of a publisher's non-deleted customer registrations as id/name pairs, both set
 * to the customer id, with an optional case-insensitive id-prefix filter. The total is counted on
 * the filtered query before paging.
 */
using Core.Antifraud;
using Core.Contracts;
using Core.Exceptions;
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using MediatR;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement.CustomerSuggestions.GetPage;

public class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<IdName<string>?>>
{
    private readonly PublisherBackendDbContext _dbContext;

    public QueryHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<PageableReadOnlyCollection<IdName<string>>> Handle(Query request, CancellationToken cancellationToken)
    {
        var query = _dbContext.CustomerRegistrations
            .NotDeleted()
            .AsQueryable()
            .AsNoTracking()
            .Where(x => x.PublisherId == request.PublisherId);

        // A blank or whitespace prefix skips the filter and keeps all of the publisher's
        // customers.
        if (!string.IsNullOrWhiteSpace(request.NameStartsWith))
        {
            // Both sides are lowered, so "Ab" matches "abc", and the trailing % makes this a
            // prefix match.
            query = query.Where(x => EF.Functions.Like(x.CustomerId.ToLower(), string.Format("{0}%", request.NameStartsWith.ToLower())));
        }

        var totalCount = await query.CountAsync(cancellationToken);

        var (normalPageNumber, normalPageSize) = request.GetNormalizedValues();

        // Ordering by id keeps pages stable. Skip multiplies page number by size, so page 2 of
        // size 10 skips 20 rows and page 0 starts at the first row.
        var result = await query
            .OrderBy(x => x.CustomerId)
            .Select(x => new IdName<string>
            {
                Id = x.CustomerId,
                Name = x.CustomerId,
            })
            .Skip((int)(normalPageNumber * normalPageSize))
            .Take((int)normalPageSize)
            .ToListAsync(cancellationToken);


        return new PageableReadOnlyCollection<IdName<string>>(totalCount, result);
    }
}
