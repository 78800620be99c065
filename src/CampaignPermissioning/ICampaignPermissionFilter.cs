/*
 * Narrows a set of campaigns to those allowed for one publisher customer under the given UTM
 * options. A second call returns those campaign permissions themselves, and both calls accept an
 * optional cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.CampaignPermissioning;

public interface ICampaignPermissionFilter
{
    Task<IReadOnlyCollection<Campaign>> FilterCampaigns(IEnumerable<Campaign> campaigns, string customerId, Guid publisherId, UtmOptions utmOptions, CancellationToken ct = default);
    Task<CampaignPermissions> GetAsync(string customerId, UtmOptions utmOptions, Guid publisherId, CancellationToken ct = default);
}
