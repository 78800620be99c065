/*
 * Answers the tag GetSuggestions query with id-and-name pairs. It filters a publisher's
 * non-deleted tags by an optional name prefix, counts the matches, then returns one page ordered
 * by name.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Contracts;
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement.Tag.Management.GetSuggestions;

public sealed class QueryHandler(
    PublisherBackendDbContext dbContext) : MediatR.IRequestHandler<Query, PageableReadOnlyCollection<IdName>>
{
    public async Task<PageableReadOnlyCollection<IdName>> Handle(
        Query request,
        CancellationToken cancellationToken)
    {
        var query = dbContext.Tags.NotDeleted().AsNoTracking()
            .Where(x => x.PublisherId == request.PublisherId);

        // Unlike GetPage, the prefix is not trimmed, and input that is only whitespace counts as
        // no filter.
        if (!string.IsNullOrWhiteSpace(request.NameStartsWith))
            query = query.Where(x => EF.Functions.ILike(x.Name, $"{request.NameStartsWith}%"));

        var totalCount = await query.CountAsync(cancellationToken);

        var (page, pageSize) = request.GetNormalizedValues();

        // Ordering by Name makes pages follow alphabetical order; for example, page 1 with size 5
        // returns names 6 to 10. Projecting to IdName fetches only Id and Name.
        var result = await query
            .OrderBy(x => x.Name)
            .Select(x => new IdName
            {
                Id = x.Id,
                Name = x.Name
            })
            .Skip((int)(page * pageSize))
            .Take((int)pageSize)
            .ToListAsync(cancellationToken);

        return new PageableReadOnlyCollection<IdName>(totalCount, result);
    }
}
