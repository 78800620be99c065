// Stands in for PublisherBackend.ConfigHub.Client (the publishers' config hub): values come from the JSON file at
// ConfigHub:FilePath, shaped { "<publisherId>": { "<key>": value }, "*": { "<key>": value } }.
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client.Dto;

namespace PublisherBackend.ConfigHub.Client
{
    public interface IConfigHubClient
    {
        Task<T> GetValue<T>(string key, Guid publisherId, bool cached = true);
    }

    public sealed class FileConfigHubClient(IConfiguration configuration) : IConfigHubClient
    {
        public async Task<T> GetValue<T>(string key, Guid publisherId, bool cached = true)
        {
            var path = configuration["ConfigHub:FilePath"] ?? throw new InvalidOperationException("ConfigHub:FilePath is not set.");
            var hub = JObject.Parse(await File.ReadAllTextAsync(path));
            var value = hub[publisherId.ToString()]?[key] ?? hub["*"]?[key];
            return value is null || value.Type == JTokenType.Null ? default! : value.ToObject<T>()!;
        }
    }

    public static class ConfigHubClientExtensions
    {
        public static async Task<PublisherEvents> GetPublisherEvents(this IConfigHubClient hub, Guid publisherId) =>
            await hub.GetValue<PublisherEvents>("publisherEvents", publisherId) ?? new PublisherEvents();
    }
}

namespace PublisherBackend.ConfigHub.Client.Dto
{
    public sealed class OmnideskConfig
    {
        public int? GroupId { get; set; }
        public string? EmailSubject { get; set; }
    }

    public sealed class PublisherSettings
    {
        public long? MinimalPayrollAmount { get; set; }
        public string? MinimumCashbackCurrency { get; set; }
    }

    public sealed class PublisherEvents
    {
        public string[] Events { get; set; } = [];
    }

    public sealed class ApiSettings
    {
        public string BaseAddress { get; set; }
        public string? Token { get; set; }
    }
}

namespace PublisherBackend.ConfigHub.Client.Extensions
{
    public static class ConfigHubExtensions
    {
        public static Task<string> GetString(this IConfigHubClient hub, string key, Guid publisherId) =>
            hub.GetValue<string>(key, publisherId);

        public static async Task<PublisherSettings> GetPublisherSettings(this IConfigHubClient hub, Guid publisherId) =>
            await hub.GetValue<PublisherSettings>("publisherSettings", publisherId) ?? new PublisherSettings();

        // The named client (so a test can give it its own handler), based at the config hub's "platformApi".
        public static async Task<HttpClient> CreatePlatformClientWithAuthorizationAsync(
            this IHttpClientFactory factory, IConfigHubClient hub, Guid publisherId, string name)
        {
            var settings = await hub.GetValue<ApiSettings>("platformApi", publisherId);
            var client = factory.CreateClient(name);
            client.BaseAddress = new Uri(settings.BaseAddress);
            if (!string.IsNullOrEmpty(settings.Token))
                client.DefaultRequestHeaders.Authorization = new("Bearer", settings.Token);
            return client;
        }
    }
}
