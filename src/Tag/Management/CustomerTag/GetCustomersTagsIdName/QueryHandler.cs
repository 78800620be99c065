/*
 * Builds a map from each customer id to that customer's active tags, as id and name pairs, for one
 * publisher and a set of customers.
 */
using Core.Contracts;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement.Tag.Management.CustomerTag.GetCustomersTagsIdName;

public class QueryHandler : IRequestHandler<Query, Dictionary<string, List<IdName>>>
{
    private readonly PublisherBackendDbContext _dbContext;

    public QueryHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Filtering and projection run in the database, and grouping runs in memory after
    /// ToArrayAsync. Customers with no active tags get no key in the dictionary, and each list
    /// holds one entry per assignment row.
    /// </summary>
    public async Task<Dictionary<string, List<IdName>>> Handle(Query request, CancellationToken cancellationToken) => (await _dbContext.CustomerTags
            .NotDeleted()
            .AsNoTracking()
            .Where(x => x.PublisherId == request.PublisherId && request.CustomerIds.Contains(x.CustomerId))
            .Include(x => x.Tag)
            .Select(x => new KeyValuePair<string, IdName>(x.CustomerId,
                new IdName { Id = x.Tag.Id, Name = x.Tag.Name }))
            .ToArrayAsync(cancellationToken))
        .GroupBy(x => x.Key)
        .ToDictionary(x => x.Key,
            x => x
                .Select(v => v.Value).ToList());
}
