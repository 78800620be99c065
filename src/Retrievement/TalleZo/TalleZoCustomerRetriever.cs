/*
 * Builds paged lists of one publisher's customers, each with per-currency balances and the time of
 * their latest QR scan, from registrations, balances, scans and external ids in the database
 * context. Get keeps customers holding any of five listed currency codes and orders them by their
 * "TALLEZOMAG" balance. GetPgBonuses pages registrations by creation time. It uses stored balances
 * for customers without external ids. For the rest it sums track balances fetched from the
 * platform tracks retriever, counting each external id only for the customer that registered it
 * first. It then strips "RUB" from every balance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Core.Contracts;
using Core.Contracts.Http;
using Core.Exceptions;
using Core.Storage.EntityFrameworkCore;
using Core.Storage.EntityFrameworkCore.Http;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.ExternalMapping;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Retrievement.TalleZo;

public class TalleZoCustomerRetriever : ITalleZoCustomerRetriever
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IExternalMapper _externalMapper;
    private readonly IPlatformTracksRetriever _platformTracksRetriever;

    public TalleZoCustomerRetriever(
        PublisherBackendDbContext dbContext,
        IPlatformTracksRetriever platformTracksRetriever,
        IExternalMapper externalMapper)
    {
        _dbContext = dbContext;
        _platformTracksRetriever = platformTracksRetriever;
        _externalMapper = externalMapper;
    }

    public async Task<Core.Contracts.IPageableReadOnlyCollection<TalleZoCustomer>> Get(
        GetTalleZoCustomersPageRequest request,
        Guid publisherId)
    {
        // Loads every matching customer id, not just one page, so the later queries can filter
        // with Contains. The ordering does not survive Distinct, and the ids are used only as a
        // set. If request.Currency is outside the five listed codes, this returns no ids.
        var customerIds = await _dbContext.CustomerBalances
            .AsNoTracking()
            .Where(x => x.PublisherId == publisherId)
            .WhereIf(!string.IsNullOrWhiteSpace(request.Currency),
                x => x.Currency == request.Currency)
            .Where(o => o.Currency == "TALLEZOMAG"
                        || o.Currency == "TALLEZOLEN"
                        || o.Currency == "PGGILLF1"
                        || o.Currency == "PGPAMPDM"
                        || o.Currency == "PGCANOKEY")
            .OrderByDescending(o => o.Value)
            .Select(o => o.CustomerId)
            .Distinct()
            .ToListAsync();

        // Ties on the summed balance are broken by CustomerId, which keeps page boundaries stable
        // between requests.
        var customersPage = await _dbContext.CustomerRegistrations
            .NotDeleted()
            .Where(x => x.PublisherId == publisherId)
            .Where(o => customerIds.Contains(o.CustomerId))
            .OrderByDescending(o => o.CustomerBalances.Where(b => b.Currency == "TALLEZOMAG").Sum(b => b.Value))
            .ThenBy(o => o.CustomerId)
            .ToPageableReadOnlyCollectionAsync(request);

        // Loads balances for every matched customer, not only the current page. Below, the rows
        // become one currency-to-value map per customer, and ToDictionary throws if a customer has
        // two rows with the same currency.
        var balances = await _dbContext.CustomerBalances
            .Where(x => x.PublisherId == publisherId)
            .Where(o => customerIds.Contains(o.CustomerId)).ToListAsync();

        // Keeps only the latest scan time per customer, and customers with no scans are absent
        // from this map.
        var scans = await _dbContext.QrScans
            .Where(x => x.PublisherId == publisherId)
            .Where(o => customerIds.Contains(o.CustomerId))
            .GroupBy(o => o.CustomerId)
            .Select(g => new
                { CustomerId = g.Key, CreatedAt = g.Max(o => o.CreatedAt) })
            .ToDictionaryAsync(o => o.CustomerId, o => o.CreatedAt);

        // Re-sorts the page in memory by its "TALLEZOMAG" entry. A missing entry reads as 0
        // because TryGetValue leaves the default, so balances 5, missing and 12 sort as 12, 5, 0.
        var customers = customersPage.Select(o => new TalleZoCustomer
        {
            Id = o.CustomerId,
            LastScannedAt = scans.ContainsKey(o.CustomerId)
                ? scans[o.CustomerId]
                : null,
            CreatedAt = o.CreatedAt,
            Balance = balances.Where(x => x.CustomerId == o.CustomerId)
                .ToDictionary(x => x.Currency, x => x.Value),
        }).Items.OrderByDescending(o =>
        {
            o.Balance.TryGetValue("TALLEZOMAG", out var balance);
            return balance;
        }).ToPageableReadOnlyCollection();

        // Takes TotalCount from the database page, because the intermediate collection holds only
        // this page's items.
        return new PageableReadOnlyCollection<TalleZoCustomer>(
            customersPage.TotalCount,
            customers.Items);
    }

    public async Task<Core.Contracts.IPageableReadOnlyCollection<TalleZoCustomer>>
        GetPgBonuses(
            GetPgBonusesCustomersPageRequest request,
            Guid currentPublisherId)
    {
        // Keyed by CustomerId so that balances found later can be attached. Add throws if the page
        // repeats an id.
        var customers = new Dictionary<string, TalleZoCustomer>();

        // The condition reads as (holds a non-RUB balance AND has no external ids) OR has external
        // ids. Customers with external ids therefore pass whatever their stored balances are.
        var customersPage = await _dbContext.CustomerRegistrations
            .NotDeleted()
            .AsNoTracking()
            .Where(x => x.PublisherId == currentPublisherId)
            .WhereIf(!string.IsNullOrWhiteSpace(request.Currency),
                o => o.CustomerBalances.Any(b => b.Currency == request.Currency))
            .Where(o =>
                o.CustomerBalances.Any(b => b.Currency != "RUB") &&
                !o.CustomerExternalIds.Any()
                || o.CustomerExternalIds.Any())
            .OrderBy(o => o.CreatedAt)
            .Select(o => new CustomerRegistration
            {
                CustomerId = o.CustomerId,
                CreatedAt = o.CreatedAt,
            })
            .ToPageableReadOnlyCollectionAsync(request);

        // Only this page's ids are used from here on, which bounds every later query to one page.
        var customerIds = customersPage.Items.Select(o => o.CustomerId)
            .ToArray();

        var scans = await _dbContext.QrScans
            .Where(x => x.PublisherId == currentPublisherId)
            .Where(o => customerIds.Contains(o.CustomerId))
            .GroupBy(o => o.CustomerId)
            .Select(g => new
                { CustomerId = g.Key, CreatedAt = g.Max(o => o.CreatedAt) })
            .ToDictionaryAsync(o => o.CustomerId, o => o.CreatedAt);

        foreach (var customerRegistration in customersPage.Items)
        {
            DateTime? lastScan = null;
            if (scans.ContainsKey(customerRegistration.CustomerId))
            {
                lastScan = scans[customerRegistration.CustomerId];
            }

            customers.Add(customerRegistration.CustomerId,
                new TalleZoCustomer
                {
                    Id = customerRegistration.CustomerId,
                    Balance = new Dictionary<string, long>(),
                    LastScannedAt = lastScan,
                    CreatedAt = customerRegistration.CreatedAt,
                });
        }

        var externalIds = await _dbContext.CustomerExternalIds
            .Where(x => x.PublisherId == currentPublisherId)
            .Where(o => customerIds.Contains(o.CustomerId))
            .ToListAsync();

        var groups = externalIds
            .GroupBy(o => o.CustomerId)
            .ToList();

        // These customers take their balances from the stored rows, while the rest are filled from
        // platform track sums.
        var customersWithoutExternalIds = customerIds.Except(
            groups.Select(o => o.Key)).ToArray();

        // This query does not filter by publisher, so the publisher check is applied in memory in
        // the loop below.
        var balances = await _dbContext.CustomerBalances
            .Where(o => customersWithoutExternalIds.Contains(o.CustomerId))
            .ToListAsync();

        foreach (var customerId in customersWithoutExternalIds)
        {
            customers[customerId].Balance = balances
                .Where(o => o.CustomerId == customerId
                            && o.PublisherId == currentPublisherId)
                .ToDictionary(o => o.Currency, o => o.Value);
        }

        // Holds the first-registered customer for each duplicated external id. It is filtered to
        // the current publisher in memory and keyed by (platform, external id), so a repeated pair
        // would make ToDictionary throw.
        var firstRegisteredExternalIds = await _dbContext.CustomerExternalIds
            .GetFirstRegisteredCustomerIdsForExternalDuplicates()
            .ToListAsync();

        var firstCustomerByExternal = firstRegisteredExternalIds.Any()
            ? firstRegisteredExternalIds
                .Where(x => x.PublisherId == currentPublisherId)
                .ToDictionary(o =>
                        (o.ExternalPlatformId, o.ExternalId),
                    o => o.CustomerId)
            : new Dictionary<(string ExternalPlatformId, string ExternalId),
                string>();

        // Holds plain ExternalId strings, so the same id on two platforms is requested only once.
        var externalIdsWithoutAnotherIdStat =
            new HashSet<string>();

        // Maps (publisher assigned to the platform, external id) to the owning customer. This is
        // how returned track sums, which carry PublisherId and the external id as CustomerId, are
        // routed back to a customer.
        var customerIdByPublisherAndExternalId =
            new Dictionary<(Guid, string), string>();

        foreach (var group in groups)
        {
            foreach (var externalId in group)
            {
                // An external id counts for this customer when there is no first-customer record
                // for it, or when this customer is that first one. For example, if customers A and
                // B share id X and A registered first, only A's group passes.
                if (!firstCustomerByExternal.TryGetValue(
                        (externalId.ExternalPlatformId, externalId.ExternalId),
                        out var firstCustomerId)
                    || firstCustomerId == group.Key)
                {
                    externalIdsWithoutAnotherIdStat.Add(externalId.ExternalId);

                    var platformAssignedPublisherId = _externalMapper
                        .MapExternalPlatformToPublisher(
                            externalId.ExternalPlatformId);

                    // Ids on platforms with no mapped publisher are still requested, but their
                    // sums can never be matched later.
                    if (platformAssignedPublisherId != null)
                    {
                        customerIdByPublisherAndExternalId.Add(
                            (platformAssignedPublisherId.Value,
                                externalId.ExternalId),
                            group.Key);
                    }
                }
            }
        }

        var trackBalances = new List<TrackSumItem>();

        // Ids are sent 100 at a time, and each batch is read page by page with a page size of 100.
        foreach (var externalIdsBatch in externalIdsWithoutAnotherIdStat.Batch(
                     100))
        {
            var page = 0;

            var externalIdsBatchArray = externalIdsBatch.ToArray();
            while (true)
            {
                var platformBatch = await _platformTracksRetriever
                    .GetTrackSums(
                        currentPublisherId,
                        page,
                        100,
                        externalIdsBatchArray);

                // An empty page is the only way out of this loop, so it relies on GetTrackSums
                // eventually returning no items.
                if (platformBatch.Items.Count == 0)
                {
                    break;
                }

                trackBalances.AddRange(
                    platformBatch.Items);

                page++;
            }
        }

        // Sums that match no mapped pair are dropped. Matched sums accumulate per currency, so two
        // external ids of one customer with 30 each in the same currency give a balance of 60.
        foreach (var trackSumItem in trackBalances)
        {
            if (customerIdByPublisherAndExternalId.TryGetValue(
                    (trackSumItem.PublisherId, trackSumItem.CustomerId),
                    out var customerIdFromGroup))
            {
                var trackCustomer =
                    customers[customerIdFromGroup];

                if (!trackCustomer.Balance
                        .ContainsKey(trackSumItem.Currency))
                {
                    trackCustomer.Balance[trackSumItem.Currency] = 0;
                }

                trackCustomer.Balance[trackSumItem.Currency] +=
                    trackSumItem.Sum;
            }
        }

        // RUB is removed from every customer, including those whose balances came from stored
        // rows.
        foreach (var customer in customers)
        {
            customer.Value.Balance.Remove("RUB");
        }

        // The total comes from the database paging, while the items are the customers assembled
        // above.
        return new PageableReadOnlyCollection<TalleZoCustomer>(
            customersPage.TotalCount,
            customers.Values);
    }
}
