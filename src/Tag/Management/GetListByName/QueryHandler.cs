/*
 * Resolves tag names to id and name pairs for one publisher, skipping deleted tags. The lookup
 * reads without change tracking.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Contracts;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts.Tag.Management.GetListByName;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement.Tag.Management.GetListByName;

public sealed class QueryHandler(PublisherBackendDbContext dbContext) : IRequestHandler<Query, IReadOnlyCollection<IdName>>
{
    public async Task<IReadOnlyCollection<IdName>> Handle(Query request, CancellationToken cancellationToken)
    {
        // Names are lowercased and deduplicated first, so ["VIP", "vip", "Gold"] becomes ["vip",
        // "gold"].
        var normalizedNames = request.TagNames
            .Select(x => x.ToLowerInvariant())
            .Distinct()
            .ToImmutableList();

        var result = await dbContext.Tags
            .AsNoTracking()
            .NotDeleted()
            .Where(x => x.PublisherId == request.PublisherId
                && normalizedNames.Contains(x.Name))
            .Select(x => new IdName { Id = x.Id, Name = x.Name })
            .ToListAsync(cancellationToken);

        return new ReadOnlyCollection<IdName>(result);
    }
}
