/*
 * Picks the customer source option that best fits a visitor's UTM parameters for a publisher. Get
 * keeps the publisher's not-deleted, currently active options whose every UTM field either equals
 * the incoming value or is blank. It scores those survivors in memory and returns a random one
 * among the highest scorers, or null when none remain. GetForCustomerAndExplicitUtmOptions first
 * reuses the option stored on the customer's registration. It falls back to Get when there is no
 * customer id, no registration, or no undeleted option.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Extensions;
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.CustomerManagement.Registration;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.UtmSourcing;

public class CustomerSourceRetriever(
    PublisherBackendDbContext dbContext,
    ICustomerRegistrationRetriever registrationRetriever,
    ILogger<CustomerSourceRetriever> logger)
    : ICustomerSourceRetriever
{
    private readonly PublisherBackendDbContext _dbContext = dbContext;
    private readonly ICustomerRegistrationRetriever _registrationRetriever = registrationRetriever;
    private readonly ILogger<CustomerSourceRetriever> _logger = logger;

    public async Task<CustomerSourceOption> Get(
        UtmOptions utmOptions,
        Guid publisherId,
        CancellationToken ct = default)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // A null argument means every field is absent, which matches only options whose five UTM
        // fields are all blank.
        utmOptions ??= new UtmOptions();

        var customerSourceOptionsQuery = _dbContext.CustomerSourceOptions
            .Include(x => x.CustomerSourceOptionCampaigns)
            .ThenInclude(x => x.Campaign)
            .NotDeleted();

        customerSourceOptionsQuery = customerSourceOptionsQuery.Where(x => x.PublisherId == publisherId);

        // A null incoming value keeps only options with a blank field, while a present value also
        // keeps options holding exactly that value. The same pattern repeats for all five fields,
        // and CalculateFieldScore relies on it.
        customerSourceOptionsQuery = utmOptions.Source is null
            ? customerSourceOptionsQuery.Where(x => x.UtmSource == null || x.UtmSource == "")
            : customerSourceOptionsQuery.Where(x => x.UtmSource == utmOptions.Source || x.UtmSource == null || x.UtmSource == "");

        customerSourceOptionsQuery = utmOptions.SourceReg is null
            ? customerSourceOptionsQuery.Where(x => x.UtmSourceReg == null || x.UtmSourceReg == "")
            : customerSourceOptionsQuery.Where(x =>
                x.UtmSourceReg == utmOptions.SourceReg ||
                x.UtmSourceReg == null || x.UtmSourceReg == "");

        customerSourceOptionsQuery = utmOptions.Campaign is null
            ? customerSourceOptionsQuery.Where(x => x.UtmCampaign == null || x.UtmCampaign == "")
            : customerSourceOptionsQuery.Where(x => x.UtmCampaign == utmOptions.Campaign
                                                    || x.UtmCampaign == null || x.UtmCampaign == "");

        customerSourceOptionsQuery = utmOptions.Promo is null
            ? customerSourceOptionsQuery.Where(x => x.UtmPromo == null || x.UtmPromo == "")
            : customerSourceOptionsQuery.Where(x => x.UtmPromo == utmOptions.Promo
                                                    || x.UtmPromo == null || x.UtmPromo == "");

        customerSourceOptionsQuery = utmOptions.ClickId is null
            ? customerSourceOptionsQuery.Where(x => x.ClickId == null || x.ClickId == "")
            : customerSourceOptionsQuery.Where(x => x.ClickId == utmOptions.ClickId
                                                    || x.ClickId == null || x.ClickId == "");

        // Both date bounds are inclusive, and either may be null for an open end. AsNoTracking
        // leaves the returned options detached from the context.
        var options = await customerSourceOptionsQuery
            .Where(x => (x.StartedAt == null || x.StartedAt <= DateTime.UtcNow)
                        && (x.FinishedAt == null || x.FinishedAt >= DateTime.UtcNow))
            .AsNoTracking()
            .ToListAsync(ct);
        // The projection is lazy, so the scores are recomputed each time Max and Where enumerate
        // it below.
        var scoreList = options.Select(x => new
            { Option = x, Score = CalculateScore(utmOptions, x) });

        var optionMatch = default(CustomerSourceOption);
        if (scoreList.NotEmpty())
        {
            var maxScore = scoreList.Max(o => o.Score);
            // Example: options scoring 7, 7 and 5 leave two matches, and one of them is chosen at
            // random, so ties do not resolve deterministically.
            var matches = scoreList.Where(x => x.Score == maxScore).ToList();

            var index = new Random().Next(matches.Count);
            optionMatch = matches[index].Option;
        }
        // Logs the elapsed time of the whole lookup whether or not an option matched.
        _logger.LogInformation("Database finish CustomerSourceRetriever.Get is empty in " + sw.Elapsed);
        sw.Restart();
        return optionMatch;
    }

    public async Task<CustomerSourceOption> GetForCustomerAndExplicitUtmOptions(
        string customerId,
        Guid publisherId,
        UtmOptions utmOptions,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(customerId))
        {
            return await Get(utmOptions, publisherId, ct);
        }

        var customerRegistration = await _registrationRetriever.Get(customerId, publisherId, ct);

        if (customerRegistration is null)
        {
            return await Get(utmOptions, publisherId, ct);
        }

        // A DeletedAt value makes the stored option count as absent. Its start and finish dates
        // are not checked on this path.
        if (customerRegistration.CustomerSourceOption is null
            || customerRegistration.CustomerSourceOption.DeletedAt.HasValue)
        {
            return await Get(utmOptions, publisherId, ct);
        }

        return customerRegistration.CustomerSourceOption;
    }

    /// <summary>
    /// Each field adds 2 for an exact match and 1 for a blank option field. For example, matching
    /// source and campaign with three blank fields gives 2+2+1+1+1 = 7.
    /// </summary>
    private static int CalculateScore(UtmOptions options, CustomerSourceOption sourceOption) =>
        CalculateFieldScore(options.Source, sourceOption.UtmSource) +
        CalculateFieldScore(options.SourceReg, sourceOption.UtmSourceReg) +
        CalculateFieldScore(options.Campaign, sourceOption.UtmCampaign) +
        CalculateFieldScore(options.Promo, sourceOption.UtmPromo) +
        CalculateFieldScore(options.ClickId, sourceOption.ClickId);

    private static int CalculateFieldScore(string? incoming, string? sourceOption)
    {
        // Trimming both sides makes a whitespace-only value count as blank on either side.
        incoming = incoming?.Trim();
        sourceOption = sourceOption?.Trim();
        
        if (!string.IsNullOrEmpty(incoming) && !string.IsNullOrEmpty(sourceOption))
        {
            if (incoming == sourceOption)
            {
                return 2;
            }

            // Should never happen
            throw new InvalidOperationException(
                "Not matching source option was not properly filtered.");
        }

        // A blank option field acts as a wildcard and scores 1 whatever the incoming value is.
        if (string.IsNullOrEmpty(sourceOption))
        {
            return 1;
        }

        // An option value with no incoming value should have been removed by the query, so this
        // case throws too.
        if (!string.IsNullOrEmpty(sourceOption) && string.IsNullOrEmpty(incoming))
        {
            throw new InvalidOperationException("Not matching source option was not properly filtered.");
        }

        return 0;
    }
}
