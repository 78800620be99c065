/*
 * Builds paged customer listings for one publisher and checks whether a customer is registered.
 * Get validates the request, then filters non-deleted registrations, orders them and takes one
 * page. It then runs separate lookups keyed by the page's customer IDs for last scan time,
 * balances, active cards (through a MediatR query), latest fraud report, statistics and tag
 * titles. These are joined in memory into Customer objects, and statistics are copied in a final
 * pass.
 */
using System.Linq.Expressions;
using AutoMapper;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Retrievement.Default.Models;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using PublisherBackend.Storage.Models.CustomerProperties.Tags;
using Core.Contracts;
using Core.Antifraud;
using Core.Storage.EntityFrameworkCore;
using Core.Contracts.Http;
using Core.Serialization;
using PublisherBackend.CustomerManagement.CustomerCards.Models;
using PublisherBackend.CustomerManagement.CustomerCards.EntityFrameworkCore.Queries;

namespace PublisherBackend.CustomerManagement.Retrievement.Default;

public class DefaultCustomersRetriever : IDefaultCustomersRetriever
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IValidator<GetCustomersPageRequest> _getCustomersPageRequestValidator;
    private readonly IMapper _mapper;
    private readonly IJsonObjectConverter<Dictionary<string, long>> _totalCashbackObjectConverter;
    private readonly IMediator _mediator;

    public DefaultCustomersRetriever(
        PublisherBackendDbContext dbContext,
        IJsonObjectConverter<Dictionary<string, long>> totalCashbackObjectConverter,
        IValidator<GetCustomersPageRequest> getCustomersPageRequestValidator,
        IMapper mapper,
        IMediator mediator)
    {
        _dbContext = dbContext;
        _totalCashbackObjectConverter = totalCashbackObjectConverter;
        _getCustomersPageRequestValidator = getCustomersPageRequestValidator;
        _mapper = mapper;
        _mediator = mediator;
    }

    /// <summary>
    /// True when at least one non-deleted registration links the customer to the publisher.
    /// </summary>
    public async Task<bool> Exists(string customerId, Guid publisherId, CancellationToken ct = default)
    {
        return await _dbContext.CustomerRegistrations
            .NotDeleted()
            .Where(x => x.CustomerId == customerId && x.PublisherId == publisherId)
            .CountAsync(ct) > 0;
    }

    public async Task<IPageableReadOnlyCollection<Customer>> Get(
        GetCustomersPageRequest request, Guid publisherId)
    {
        // Throws before any query runs if a total-cashback sort lacks its currency, because
        // OrderByTotalCashback needs that currency.
        await _getCustomersPageRequestValidator.ValidateAndThrowAsync(request);

        var totalCashbackSort = request.SortBy == CustomerSortOptions.TotalCashback;
        // Cashback ordering is applied to the base set before the includes and filters; other
        // sorts are applied later through SortQueryable. A missing direction defaults to
        // descending.
        var customers = (totalCashbackSort ? _dbContext.CustomerRegistrations.OrderByTotalCashback(request.TotalCashbackCurrency, request.SortDirection ?? SortOptionsDirection.Desc) : _dbContext.CustomerRegistrations)
            .Include(x => x.MarketplacesEmails)
            .NotDeleted()
            .Where(x => x.PublisherId == publisherId)
            .Where(x => request.Id == null || x.CustomerId == request.Id);

        // When the caller does not ask for a count, this is left at 0 and no count query runs.
        var totalCount = request.NeedsTotalCount ? await customers.CountAsync() : 0;
        // For cashback sorting only the ordered page of IDs is read first; the full rows are
        // loaded in the next step.
        var pageIds = totalCashbackSort ? await customers.ApplyPaging(request).Select(x => x.Id).ToListAsync() : null;
        // The Contains filter gives no guaranteed row order, so the cashback order is restored
        // below.
        var registrations = await (totalCashbackSort ? customers.Where(x => pageIds.Contains(x.Id)) : customers.SortQueryable(request).ApplyPaging(request))
                .ToArrayAsync();
        // IndexOf puts rows back in page order; for example, pageIds [7, 3, 9] with rows returned
        // as 3, 9, 7 gives indexes 1, 2, 0, so the result is 7, 3, 9.
        if (totalCashbackSort) registrations = registrations.OrderBy(x => pageIds.IndexOf(x.Id)).ToArray();
        var customerIds = registrations
                .Select(x => x.CustomerId)
                .ToArray();

        // Scan times for the page are fetched as pairs, and the latest per customer is found in
        // memory. Customers without scans are absent from the dictionary.
        var lastScans = (await _dbContext.CustomerScans
                .NotDeleted()
                .Where(x => x.PublisherId == publisherId && customerIds.Contains(x.CustomerId))
                .Select(x => new { x.CustomerId, x.CreatedAt })
                .ToArrayAsync())
            .GroupBy(o => o.CustomerId)
            .Select(o => new { o.Key, Value = o.Max(v => v.CreatedAt) })
            .ToDictionary(o => o.Key, o => o.Value);

        var balanceCustomerIds = await customers.Select(x => x.CustomerId).ToArrayAsync();
        var balances = await _dbContext.CustomerBalances.Where(x => x.PublisherId == publisherId && balanceCustomerIds.Contains(x.CustomerId))
            .NotDeleted()
            .ToListAsync();
        
        // Only cards with Active status are requested, for the page's customers within this
        // publisher.
        var cards = await _mediator.Send(new GetCustomerCardsWithPublisherQuery(customerIds, publisherId, CustomerCardStatus.Active));

        // Each report contributes its entity type, activation time and the value of its last
        // matter. Per customer, only the report with the latest ActivatedAt is kept, so each
        // customer ends up with zero or one report.
        var fraudReports = (await _dbContext.CustomerFraudReports
                .NotDeleted()
                .Where(x => customerIds.Contains(x.CustomerId))
                .Select(o => new
                {
                    o.CustomerId,
                    o.FraudReport.EntityType,
                    o.FraudReport.ActivatedAt,
                    o.FraudReport.Matters.Last().Value
                })
                .ToArrayAsync())
            .GroupBy(o => o.CustomerId)
            .Select(o => o.OrderByDescending(o => o.ActivatedAt).First())
            .ToDictionary(o => o.CustomerId, o => new FraudReportDto
            {
                Type = o.EntityType,
                Value = o.Value
            });

        // Expects at most one statistics row per customer and publisher, because a duplicate key
        // makes ToDictionaryAsync throw.
        var customersStatistic = await _dbContext.CustomersStatistic
            .Where(x => publisherId == x.PublisherId)
            .Where(x => customerIds.Contains(x.CustomerId))
            .ToDictionaryAsync(o => o.CustomerId);

        // Each tag's name comes from the first title matching the publisher, type and level, and
        // is null if none matches. Id stays default, and customers without tags are absent from
        // the dictionary.
        var customersTags = await _dbContext.CustomerTags
            .Where(x => x.PublisherId == publisherId && customerIds.Contains(x.CustomerId))
            .Select(x => new
            {
                x.CustomerId,
                TagName = _dbContext.TagsTitles
                    .Where(t => t.PublisherId == publisherId && x.Type == t.Type && x.Level == t.Level)
                    .Select(t => t.Title)
                    .FirstOrDefault()
            })
            .GroupBy(x => x.CustomerId)
            .ToDictionaryAsync(
                x => x.Key,
                x => x.Select(t => new IdName { Name = t.TagName, Id = default }).ToList()
            );

        // Keeps the page order of the registrations. Missing lookups become null LastScannedAt, an
        // empty Balance, an empty FraudReports array or null Tags.
        var result = registrations
            .Select(o => new Customer
            {
                Id = o.CustomerId,
                PublisherId = o.PublisherId,
                Email = o.Email,
                CreatedAt = o.CreatedAt,
                LastScannedAt = lastScans.ContainsKey(o.CustomerId) ? lastScans[o.CustomerId] : null,
                Balance = balances.Where(x => x.CustomerId == o.CustomerId).ToDictionary(x => x.Currency, x => x.Value),
                Cards = cards[o.CustomerId].ToArray(),
                FraudReports = fraudReports.Where(x => x.Key == o.CustomerId).Select(x => x.Value).ToArray(),
                MarketplaceEmails = o.MarketplacesEmails
                    ?.OrderBy(x => x.CreatedAt)
                    .Select(MarketplaceEmailDto.Map)
                    .ToArray(),
                Tags = customersTags.TryGetValue(o.CustomerId, out var tags) ? tags : null
            })
            .ToArray();
        
        // Customers without a statistics row keep zero counts and a null TotalCashback.
        foreach (var o in result)
        {
            if (customersStatistic.TryGetValue(o.Id, out var customerStatistic))
            {
                o.TotalScansCount = customerStatistic.TotalScansCount;
                o.LastWeekAverageDayScansCount = customerStatistic.LastWeekAverageDayScansCount;
                o.TotalReceiptsCount = customerStatistic.TotalReceiptsCount;
                o.LastWeekAverageDayReceiptsCount = customerStatistic.LastWeekAverageDayReceiptsCount;
                // A blank JSON text becomes null; otherwise it is deserialized into a
                // currency-to-amount dictionary.
                o.TotalCashback = string.IsNullOrWhiteSpace(customerStatistic.TotalCashback) ? null : _totalCashbackObjectConverter.Deserialize(customerStatistic.TotalCashback);
                o.RewardablePositionsOfTotalPercent = customerStatistic.RewardablePositionsOfTotalPercent;
            }
        }

        // The total is 0 whenever NeedsTotalCount was false.
        return PageableReadOnlyCollection.TotalCountOf(result, totalCount);
    }
}
