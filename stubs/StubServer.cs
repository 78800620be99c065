// Stands in for the outside HTTP servers: the platform API (v3/...), the events API (/v4/events, /v4/operations) and
// SberID (tokens/v2/oidc, sberbankid/v2.1/userinfo), on http://127.0.0.1:{Stubs:ServerPort}; it also makes the SberID
// client certificate (self-signed PKCS#12 at sberIdCertificatePath) when there is none.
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

    // More SberID user-info fields (email, phone_number, given_name, family_name) by code, as a test sets them.
    public static ConcurrentDictionary<string, JObject> UserInfo { get; } = new();

    // Starts the server once per process.
    public static async Task StartAsync(IConfiguration configuration)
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
            app.Use(async (context, next) =>
            {
                var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
                Received.Enqueue(new StubRecord("http", $"{context.Request.Method} {context.Request.Path}{context.Request.QueryString}", body));
                await next();
            });
            app.MapGet("/v3/track-sums", () => Results.Json(new { totalCount = 0, items = Array.Empty<object>() }));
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
                return Results.Json(new { access_token = accessToken, token_type = "Bearer", id_token = $"e30.{payload}.sig" });
            }).DisableAntiforgery();
            app.MapGet("/sberbankid/v2.1/userinfo", (HttpRequest request) =>
                CodesByAccessToken.TryGetValue(request.Headers.Authorization.ToString().Replace("Bearer ", ""), out var code)
                    ? Results.Text(new JObject(UserInfo.GetValueOrDefault(code) ?? new JObject()) { ["sub"] = code }.ToString(), "application/json")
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
