/*
 * Finds the publisher id that a configured external platform id maps to, returning null when the
 * id has no entry in the options.
 */
using Core.Extensions;
using Microsoft.Extensions.Options;

namespace PublisherBackend.CustomerManagement.ExternalMapping;

public class ExternalMapper: IExternalMapper
{
    private ExternalMappingOptions _options;
    public ExternalMapper(IOptions<ExternalMappingOptions> options)
    {
        _options = options.Value;
    }
    public Guid? MapExternalPlatformToPublisher(string externalPlatformId)
    {
        // Null, empty or whitespace ids are rejected before the lookup runs.
        Check.NotNullOrWhiteSpace(externalPlatformId, nameof(externalPlatformId));

        if (_options.PlatformToPublisher.ContainsKey(externalPlatformId))
        {
            return _options.PlatformToPublisher[externalPlatformId];
        }

        return null;
    }
}
