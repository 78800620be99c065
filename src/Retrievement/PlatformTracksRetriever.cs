/*
 * Fetches per-customer track sums for a publisher from the platform HTTP API. Each call gets an
 * authorized client for that publisher through the config hub. It then requests one page of
 * v3/track-sums for the given customer ids and deserializes the JSON body into a pageable
 * collection.
 */
using Core.Contracts;
using Core.Serialization;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Extensions;

namespace PublisherBackend.CustomerManagement.Retrievement;

public class PlatformTracksRetriever : IPlatformTracksRetriever
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfigHubClient _configHub;
    
    private readonly IJsonObjectConverter<PageableReadOnlyCollection<TrackSumItem>> _trackSumJsonObjectConverter;

    public PlatformTracksRetriever(IHttpClientFactory httpClientFactory,
        IJsonObjectConverter<PageableReadOnlyCollection<TrackSumItem>> trackSumJsonObjectConverter,
        IConfigHubClient configHub)
    {
        _httpClientFactory = httpClientFactory;
        _trackSumJsonObjectConverter = trackSumJsonObjectConverter;
        _configHub = configHub;
    }

    public async Task<IPageableReadOnlyCollection<TrackSumItem>> GetTrackSums(Guid publisherId,
        int page,
        int pageCount,
        IEnumerable<string> customerIds)
    {
        var httpClient =
            await _httpClientFactory.CreatePlatformClientWithAuthorizationAsync(_configHub, publisherId, nameof(PlatformTracksRetriever));
        // Customer ids go into one comma-separated parameter, so ["a","b"] becomes
        // customerIds=a,b, and an empty sequence gives an empty value.
        using var response = await httpClient
            .GetAsync($"v3/track-sums?page={page}&pageCount={pageCount}&customerIds={string.Join(",", customerIds)}");
        // A non-success status throws here, before the body is read, so the converter only ever
        // sees successful responses.
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync();
        return _trackSumJsonObjectConverter.Deserialize(content);
    }
}
