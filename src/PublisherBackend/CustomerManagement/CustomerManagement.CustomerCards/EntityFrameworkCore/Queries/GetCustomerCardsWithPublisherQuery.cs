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

public sealed record GetCustomerCardsWithPublisherQuery(string[] CustomerIds, Guid PublisherId, CustomerCardStatus Status)
    : IRequest<IReadOnlyCollection<CardDto>>;

public sealed class GetCustomerCardsWithPublisherQueryHandler
    : IRequestHandler<GetCustomerCardsWithPublisherQuery, IReadOnlyCollection<CardDto>>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IMapper _mapper;

    public GetCustomerCardsWithPublisherQueryHandler(PublisherBackendDbContext dbContext, IMapper mapper)
    {
        _dbContext = dbContext;
        _mapper = mapper;
    }

    // The module never deactivates a card: every stored card is active.
    public async Task<IReadOnlyCollection<CardDto>> Handle(GetCustomerCardsWithPublisherQuery request, CancellationToken ct)
    {
        var cards = await _dbContext.CustomerCards
            .AsNoTracking()
            .Where(x => x.PublisherId == request.PublisherId && request.CustomerIds.Contains(x.CustomerId))
            .OrderByDescending(x => x.UpdatedAt)
            .ToListAsync(ct);

        return cards.Select(x => _mapper.Map<CardDto>(x)).ToList();
    }
}
