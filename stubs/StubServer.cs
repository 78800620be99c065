// Stands in for the outside HTTP servers: the platform API (v3/...), the events API (/v4/events, /v4/operations) and
// SberID (tokens/v2/oidc, sberbankid/v2.1/userinfo), on http://127.0.0.1:{Stubs:ServerPort}: it records and logs each
// request, answers track sums and SberID users from the stand-in data file (StubData), and makes the SberID client
// certificate (self-signed PKCS#12 at sberIdCertificatePath) when there is none.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;

namespace Stubs;

public static class StubServer
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly ConcurrentDictionary<string, string> CodesByAccessToken = new();
    private static WebApplication? _app;

    // What arrived: "METHOD /path?query" and the body.
    public static ConcurrentQueue<StubRecord> Received { get; } = new();

    // Starts the server once per process.
    public static async Task StartAsync(IConfiguration configuration, ILogger logger)
    {
        await Gate.WaitAsync();
        try
        {
            if (_app != null)
                return;
            await MakeSberIdCertificate(configuration);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, configuration.GetValue<int>("Stubs:ServerPort")));
            var app = builder.Build();
            var data = new StubData(configuration);
            app.Use(async (context, next) =>
            {
                var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
                var route = $"{context.Request.Method} {context.Request.Path}{context.Request.QueryString}";
                Received.Enqueue(new StubRecord("http", route, body));
                logger.LogInformation("http {Route} {Body}", route, body);
                await next();
            });
            // The asked customers' tracks summed per publisher, customer and currency, paged from page 0.
            app.MapGet("/v3/track-sums", (int page, int pageCount, string customerIds) =>
            {
                var sums = data.Read().Tracks.Where(t => customerIds.Split(',').Contains(t.CustomerId))
                    .GroupBy(t => (t.PublisherId, t.CustomerId, t.Currency))
                    .Select(g => new { g.Key.PublisherId, g.Key.CustomerId, g.Key.Currency, Sum = g.Sum(t => t.Cashback) })
                    .ToArray();
                return Results.Json(new { totalCount = sums.Length, items = sums.Skip(page * pageCount).Take(pageCount) });
            });
            app.MapPost("/v3/customers/{customerId}/properties", () => Results.Ok());
            app.MapPost("/v3/customers/{customerId}/extern-ids", () => Results.Ok());
            app.MapPost("/v4/events", () => Results.Ok());
            app.MapPost("/v4/operations", () => Results.Ok());
            app.MapPost("/tokens/v2/oidc", async (HttpRequest request) =>
            {
                var code = (await request.ReadFormAsync())["code"].ToString();
                if (string.IsNullOrWhiteSpace(code))
                    return Results.BadRequest(new { error = "invalid_grant" });
                var accessToken = Guid.NewGuid().ToString("N");
                CodesByAccessToken[accessToken] = code;
                var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(new JObject { ["sub"] = code }.ToString()))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                // The third part of this id_token is the fixed text sig, not a signature over the
                // header and payload as an OpenID Connect provider issues, so it verifies under no
                // key.
                return Results.Json(new { access_token = accessToken, token_type = "Bearer", id_token = $"e30.{payload}.sig" });
            }).DisableAntiforgery();
            // Every access token issued by this process stays valid until the process ends; unlike
            // tokens from a real OAuth server, they never expire.
            app.MapGet("/sberbankid/v2.1/userinfo", (HttpRequest request) =>
                CodesByAccessToken.TryGetValue(request.Headers.Authorization.ToString().Replace("Bearer ", ""), out var code)
                    ? Results.Text(new JObject(data.Read().SberIdUsers.GetValueOrDefault(code) ?? new JObject()) { ["sub"] = code }.ToString(), "application/json")
                    : Results.Unauthorized());
            await app.StartAsync();
            _app = app;
        }
        finally
        {
            Gate.Release();
        }
    }

    private static async Task MakeSberIdCertificate(IConfiguration configuration)
    {
        var path = configuration["sberIdCertificatePath"];
        if (string.IsNullOrEmpty(path) || File.Exists(path))
            return;
        var settings = await new FileConfigHubClient(configuration).GetValue<JObject>("sberIdSettings", Guid.Empty);
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=sberid-client", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await File.WriteAllBytesAsync(path, certificate.Export(X509ContentType.Pfx, settings?.GetValue("certificatePassword", StringComparison.OrdinalIgnoreCase)?.ToString()));
    }
}
