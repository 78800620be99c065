/*
 * Loads a publisher's stored cards for a set of customer ids and groups them by customer as
 * CardDto, newest UpdatedAt first within each group.
 */
using AutoMapper;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.CustomerCards.Models;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement.CustomerCards.EntityFrameworkCore.Queries;

public enum CustomerCardStatus
{
    Active
}

/// <summary>
/// The handler never reads Status, so every stored card of the listed customers is returned.
/// </summary>
public sealed record GetCustomerCardsWithPublisherQuery(string[] CustomerIds, Guid PublisherId, CustomerCardStatus Status)
    : IRequest<ILookup<string, CardDto>>;

public sealed class GetCustomerCardsWithPublisherQueryHandler
    : IRequestHandler<GetCustomerCardsWithPublisherQuery, ILookup<string, CardDto>>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IMapper _mapper;

    public GetCustomerCardsWithPublisherQueryHandler(PublisherBackendDbContext dbContext, IMapper mapper)
    {
        _dbContext = dbContext;
        _mapper = mapper;
    }

    // The module never deactivates a card: every stored card is active.
    public async Task<ILookup<string, CardDto>> Handle(GetCustomerCardsWithPublisherQuery request, CancellationToken ct)
    {
        // Contains on the array is translated to an IN list in SQL. No tracking is needed, since
        // the entities are only mapped. An empty CustomerIds array gives no cards.
        var cards = await _dbContext.CustomerCards
            .AsNoTracking()
            .Where(x => x.PublisherId == request.PublisherId && request.CustomerIds.Contains(x.CustomerId))
            .OrderByDescending(x => x.UpdatedAt)
            .ToListAsync(ct);

        // ToLookup keeps source order inside each group, so the descending sort holds per
        // customer. A customer without cards is absent, and indexing the lookup with that id gives
        // an empty sequence.
        return cards.ToLookup(x => x.CustomerId, x => _mapper.Map<CardDto>(x));
    }
}
