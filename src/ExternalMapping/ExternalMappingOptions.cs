/*
 * Options that map external platform ids to publisher ids; the map is empty until configured.
 */
namespace PublisherBackend.CustomerManagement.ExternalMapping;

public class ExternalMappingOptions
{
    public Dictionary<string, Guid> PlatformToPublisher { get; set; } = new();
}
