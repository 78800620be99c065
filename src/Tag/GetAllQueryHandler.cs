/*
 * Answers a query for the tags linked to one customer of one publisher. It reads the customer-tag
 * links that are not deleted, without change tracking, orders them by link creation time, and
 * projects each one to the tag's id and name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts.Tag;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement.Tag;

public sealed class GetAllQueryHandler(PublisherBackendDbContext dbContext)
    : IRequestHandler<GetAllQuery, List<Core.Contracts.IdName>>
{
    private readonly PublisherBackendDbContext _dbContext = dbContext;

    /// <summary>
    /// Ordering uses the link row's CreatedAt, not the tag's own timestamps. A customer with no
    /// links yields an empty list rather than an error.
    /// </summary>
    public Task<List<Core.Contracts.IdName>> Handle(GetAllQuery request, CancellationToken cancellationToken) =>
        _dbContext.CustomerTags
            .NotDeleted()
            .AsNoTracking()
            .Where(x => x.PublisherId == request.PublisherId && x.CustomerId == request.CustomerId)
            .OrderBy(x => x.CreatedAt)
            .Select(x => new Core.Contracts.IdName
            {
                Id = x.TagId,
                Name = x.Tag.Name
            })
            .ToListAsync(cancellationToken);
}
