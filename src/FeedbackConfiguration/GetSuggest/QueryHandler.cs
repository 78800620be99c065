/*
 * Suggests public feedback nodes whose title begins with the given text, ignoring case, and
 * returns Id and title pairs. Every public node is read and its title is taken from the "title"
 * entry of Def. The prefix filter then runs in memory over that list, and TotalCount is the number
 * of matches.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MediatR;
using Core.Contracts;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Platform.Contracts.Retailer;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.GetSuggest;

public sealed class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<IdNameDto>>
{
    private const string NodeTitleKey = "title";
    private readonly PublisherBackendDbContext _dbContext;

    public QueryHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    private static string GetNodeTitle(PublisherBackend.Storage.Models.CustomerFeedbackNode node)
    {
        return node.Def.GetValue(NodeTitleKey)?.ToString()!;
    }

    public async Task<PageableReadOnlyCollection<IdNameDto>> Handle(Query request, CancellationToken ct)
    {
        Core.Extensions.Check.NotNull(request, nameof(request));

        // A null or empty Title returns a default collection without querying the database.
        if (string.IsNullOrEmpty(request.Title))
        {
            return new PageableReadOnlyCollection<IdNameDto>();
        }

        var queryResult = await _dbContext.CustomerFeedbackNodes.AsNoTracking()
            .Where(c => c.Type == Storage.Models.CustomerFeedbackNodeType.Public)
            .Select(x => new IdNameDto
            {
                Id = x.Id,
                Name = GetNodeTitle(x),
            })
            .ToListAsync(ct);

        // Nodes without a title are dropped here. Example: Title "del" keeps "Delivery" and
        // "DELAY" but not "Late delivery".
        queryResult = queryResult
            .Where(c => !string.IsNullOrEmpty(c.Name) && c.Name.StartsWith(request.Title, StringComparison.InvariantCultureIgnoreCase))
            .ToList();

        return new PageableReadOnlyCollection<IdNameDto>{TotalCount = (uint)queryResult.Count, Items = queryResult};
    }
}
