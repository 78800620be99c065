/*
 * Carries the allowed and denied campaign codes, copied into private lists and exposed read-only;
 * the JSON constructor lets Newtonsoft rebuild it from its cached form.
 */
using Newtonsoft.Json;

namespace PublisherBackend.CustomerManagement.CampaignPermissioning;

/// <summary>
/// Campaign permissions to show
/// </summary>
public sealed class CampaignPermissions
{
    private readonly List<string> _allowed;
    private readonly List<string> _denied;

    [JsonConstructor]
    public CampaignPermissions(IEnumerable<string> allowedCampaignCodes, IEnumerable<string> deniedCampaignCodes)
    {
        _allowed = new List<string>(allowedCampaignCodes);
        _denied = new List<string>(deniedCampaignCodes);
    }

    public IReadOnlyCollection<string> AllowedCampaignCodes => _allowed.AsReadOnly();

    public IReadOnlyCollection<string> DeniedCampaignCodes => _denied.AsReadOnly();

    /// <summary>
    /// True when either list holds a code, so denials alone also count.
    /// </summary>
    public bool IsAvailable => _allowed.Count + _denied.Count > 0;
}
