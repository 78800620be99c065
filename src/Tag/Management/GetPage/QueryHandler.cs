/*
 * Answers the tag GetPage query with a no-tracking query over a publisher's non-deleted tags. It
 * adds the optional name-prefix and customer filters, counts all matches, then fetches one page
 * ordered by creation time and maps each row to the contract Tag.
 */
using Core.Contracts;
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Tag;
using PublisherBackend.CustomerManagement.Contracts.Tag.Management;

namespace PublisherBackend.CustomerManagement.Tag.Management.GetPage;

public sealed class QueryHandler(PublisherBackendDbContext dbContext) : MediatR.IRequestHandler<Query, PageableReadOnlyCollection<Contracts.Tag.Management.Tag>>
{
    public async Task<PageableReadOnlyCollection<Contracts.Tag.Management.Tag>> Handle(
        Query request,
        CancellationToken cancellationToken)
    {
        var query = dbContext.Tags.NotDeleted().AsNoTracking()
            .Where(x => x.PublisherId == request.PublisherId);

        // A whitespace-only prefix passes this check but trims to empty, so the pattern becomes
        // "%" and matches every tag.
        if (!string.IsNullOrEmpty(request.NameStartsWith))
            query = query.Where(x => EF.Functions.ILike(x.Name, $"{request.NameStartsWith.Trim()}%"));

        // Keeps tags with at least one live link to the customer; links with DeletedAt set are
        // ignored.
        if (!string.IsNullOrEmpty(request.CustomerId))
            query = query.Where(x => x.CustomerTags.Any(y => y.CustomerId == request.CustomerId && y.DeletedAt == null));

        query = query.OrderBy(x => x.CreatedAt);
        // The count runs before Skip/Take, so it covers every match and not just the returned
        // page.
        var totalCount = await query.CountAsync(cancellationToken);

        var (page, pageSize) = request.GetNormalizedValues();

        // Page is zero-based: page 2 with pageSize 30 skips 60 rows and takes rows 61 to 90.
        query = query
            .Skip((int)(page * pageSize))
            .Take((int)pageSize);

        var tags = await query.ToArrayAsync(cancellationToken);

        return new PageableReadOnlyCollection<Contracts.Tag.Management.Tag>(
            totalCount,
            tags.Select(x => new Contracts.Tag.Management.Tag(
                x.Id,
                x.PublisherId,
                x.Name,
                x.Description,
                x.CreatedAt,
                x.UpdatedAt,
                x.CreatedBy,
                x.UpdatedBy)));
    }
}
