/*
 * Works out which campaign codes a customer of a publisher is allowed or denied. GetAsync first
 * reads the customer's own campaign records through MediatR, keeping only the latest per code. It
 * then adds the live entries of the source option resolved from the customer and UTM data, which
 * never move a code the customer records already decided. The result is written to Redis for ten
 * minutes under a hashed key. FilterCampaigns applies a similar order of precedence straight to a
 * list of campaigns.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using Core.CustomerCampaigns.Contracts;
using Core.CustomerCampaigns.Contracts.GetPage;
using Core.RedisStorage;
using MediatR;
using Newtonsoft.Json;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.CustomerManagement.UtmSourcing;
using PublisherBackend.Storage.Models;
using StackExchange.Redis;

namespace PublisherBackend.CustomerManagement.CampaignPermissioning;

public class CampaignPermissionFilter : ICampaignPermissionFilter
{
    private readonly ICustomerSourceRetriever _sourceRetriever;
    private readonly IDatabase _cache;
    private readonly IMediator _mediator;

    public CampaignPermissionFilter(ICustomerSourceRetriever sourceRetriever, IRedisDatabaseProvider cache, IMediator mediator)
    {
        _sourceRetriever = sourceRetriever;
        _cache = cache.GetDatabase(-1);
        _mediator = mediator;
    }
    
    public async Task<CampaignPermissions> GetAsync(string customerId, UtmOptions utmOptions, Guid publisherId, CancellationToken ct)
    {
        // Sets keep codes unique, and each code lands in at most one of them because every later
        // add checks the other set first.
        var denied = new HashSet<string>();
        var allowed = new HashSet<string>();
        
        if (!string.IsNullOrWhiteSpace(customerId))
        {
            var campaignsPage = await _mediator.Send(new Query
            {
                PublisherId = publisherId, 
                CustomerId = customerId,
                StartedAtTo = DateTimeOffset.UtcNow // we only take into account campaigns, started not later than now! 
            }, ct);

            // Several records can share a code. Only the one with the latest StartedAt counts, so
            // a Denied record started on day 1 and an Allowed record started on day 5 yield
            // Allowed.
            var campaignCodeToCustomerCampaigns = campaignsPage.Items.GroupBy(c => c.CampaignCode).ToArray();

            foreach (var campaigns in campaignCodeToCustomerCampaigns)
            {
                var campaign = campaigns.MaxBy(x => x.StartedAt)!;
                
                // When the latest record has no permission, the code stays undecided even if an
                // older record had one, so the source option below may still decide it.
                if (campaign.Permission is null)
                {
                    continue;
                }

                switch (campaign.Permission)
                {
                    case CustomerCampaignPermission.Denied:
                        denied.Add(campaign.CampaignCode);
                        break;
                    case CustomerCampaignPermission.Allowed:
                        allowed.Add(campaign.CampaignCode);
                        break;
                }
            }
        }

        // Runs whether or not customerId is set; a null result leaves the sets as the customer
        // records made them.
        var customerSourceOption = await _sourceRetriever.GetForCustomerAndExplicitUtmOptions(customerId, publisherId, utmOptions, ct);

        if (customerSourceOption != null)
        {
            // Entries with DeletedAt set are ignored. Entries apply in order, so if one entry
            // denies code X and a later one allows it, X stays denied, and the reverse keeps it
            // allowed.
            foreach (var campaignOption in customerSourceOption.CustomerSourceOptionCampaigns.Where(x => !x.DeletedAt.HasValue))
            {
                if (campaignOption.IsDenied && !allowed.Contains(campaignOption.Campaign.Code))
                {
                    denied.Add(campaignOption.Campaign.Code);
                }
                else if (!campaignOption.IsDenied && !denied.Contains(campaignOption.Campaign.Code))
                {
                    allowed.Add(campaignOption.Campaign.Code);
                }
            }
        }

        var permissions = new CampaignPermissions(allowed.ToArray(), denied.ToArray());
        
        // Written on every call, including calls without a customer id.
        await SetCacheAsync(customerId, utmOptions, permissions, publisherId);

        return permissions;
    }

    private async Task<CampaignPermissions?> GetCacheAsync(
        string customerId, UtmOptions utmOptions, Guid publisherId)
    {
        var key = GetKey(customerId, utmOptions, publisherId);
        var json = await _cache.StringGetAsync(key);
        
        return json.HasValue ? JsonConvert.DeserializeObject<CampaignPermissions>(json.ToString()) : null;
    }

    private async Task SetCacheAsync(string customerId, UtmOptions utmOptions, CampaignPermissions permissions, Guid publisherId)
    {
        var key = GetKey(customerId, utmOptions, publisherId);
        await _cache.StringSetAsync(key, JsonConvert.SerializeObject(permissions), TimeSpan.FromMinutes(10));
    }
    
    /// <summary>
    /// Hashes the customer id, the JSON of the UTM options and the publisher id with SHA-256 and
    /// appends 64 lowercase hex characters to the prefix, so equal inputs with the same serialized
    /// property order share one entry.
    /// </summary>
    private static string GetKey(string customerId, UtmOptions utmOptions, Guid publisherId)
    {
        var serialized = JsonConvert.SerializeObject(utmOptions);
        using var sha = SHA256.Create();
        var hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes($"{customerId}{serialized}{publisherId}"));
        var hash = hashBytes.Select(x => x.ToString("x2"));

        return "CustomerCampaignPermission:" + string.Join(string.Empty, hash);
    }

    /// <summary>
    /// Filter campaigns by customerId or utm-source/campaign
    /// </summary>
    /// <param name="utmOptions">Passed options from front to override customer provided one</param>
    [Obsolete("Remained for filtered result testing")]
    public async Task<IReadOnlyCollection<Campaign>> FilterCampaigns(IEnumerable<Campaign> campaigns, 
        string? customerId, 
        Guid publisherId,
        UtmOptions utmOptions,
        CancellationToken ct = default)
    {
        // Unlike GetAsync, this query has no StartedAtTo bound, so records of campaigns starting
        // later also count.
        var customerSourceOption = await _sourceRetriever.GetForCustomerAndExplicitUtmOptions(customerId, publisherId, utmOptions, ct);

        var customerCampaigns = !string.IsNullOrWhiteSpace(customerId) ? 
            (await _mediator.Send(new Query()
            {
                PublisherId = publisherId,
                CustomerId = customerId
            }, ct))?.Items.ToList()
            : null;

        // A null query result gives an empty dictionary, so every campaign falls through to the
        // later branches.
        var customerCampaignsDictionary = customerCampaigns?.GroupBy(x => x.CampaignCode).ToDictionary(g => g.Key, g => g.MaxBy(x => x.StartedAt)!)
                                          ?? new Dictionary<string, CustomerCampaign>();
        var filteredCampaigns = new List<Campaign>();

        foreach (var campaign in campaigns)
        {
            customerCampaignsDictionary.TryGetValue(campaign.Code, out var customerCampaign);

            if (customerCampaign is not null) // in this case customerCampaign has higher priority
            {
                // For a campaign open to all, only an explicit Denied removes it. Otherwise, with
                // IsAvailableForAll false or null, only Allowed keeps it, so a record with no
                // permission hides it.
                if (campaign.IsAvailableForAll == true && customerCampaign.Permission == CustomerCampaignPermission.Denied ||
                    campaign.IsAvailableForAll != true && customerCampaign.Permission != CustomerCampaignPermission.Allowed)
                {
                   continue; 
                }
            }
            else if (customerSourceOption?.CustomerSourceOptionCampaigns.Count > 0) // another priority after customerCampaigns for customerSourceCampaigns
            {
                // Entries match by campaign Id, not by code. Count includes deleted entries, so an
                // option whose entries are all deleted still enters here and hides every campaign
                // not open to all.
                if (campaign.IsAvailableForAll == true &&
                    customerSourceOption.CustomerSourceOptionCampaigns
                        .Where(x => !x.DeletedAt.HasValue && x.IsDenied).Select(x => x.CampaignId).Contains(campaign.Id) ||
                    campaign.IsAvailableForAll != true &&
                    !customerSourceOption.CustomerSourceOptionCampaigns
                        .Where(x => !x.DeletedAt.HasValue && x.IsDenied == false).Select(x => x.CampaignId)
                        .Contains(campaign.Id))
                {
                    continue;
                }
            }
            else if (campaign.IsAvailableForAll == false)
            {
                continue;
            }

            filteredCampaigns.Add(campaign);
        }

        return filteredCampaigns.ToArray();
    }
}
