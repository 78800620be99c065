/*
 * Starts the host in-process through WebApplicationFactory and points it at a PostgreSQL database
 * named per run, at temporary copies of its data file and config hub file, and at a free local
 * port. Tests share one instance through the 'host' collection and use its helpers, each of which
 * opens a fresh DI scope so scoped services are not reused between calls. Disposal deletes the
 * database before the host shuts down.
 */
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement.Tests;

// The host's own wiring on a database of this test run, dropped at the end.
public sealed class HostFixture : WebApplicationFactory<Program>
{
    /// <summary>
    /// A unique name, so separate runs on the same server never share tables.
    /// </summary>
    private readonly string _database = "customer_management_test_" + Guid.NewGuid().ToString("N");

    // The stand-in server on a free port, and a copy of the host's config hub file that points at it.
    public int StubPort { get; } = FreePort();

    // A copy of the host's stand-in data file, changed by Data.
    private readonly string _dataPath = Path.GetTempFileName();

    /// <summary>
    /// Reads the data file copy, lets the caller change the parsed object, then writes it back.
    /// </summary>
    public void Data(Action<JObject> change)
    {
        var data = JObject.Parse(File.ReadAllText(_dataPath));
        change(data);
        File.WriteAllText(_dataPath, data.ToString());
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // ConfigureWebHost runs while the host is being built, so the copies exist before the host
        // reads its settings.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "stubdata.json"), _dataPath, true);
        var configHub = Path.Combine(Path.GetTempPath(), _database + ".json");
        // Rewrites the fixed local address in the config hub copy to the chosen port.
        File.WriteAllText(configHub, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "confighub.json"))
            .Replace("127.0.0.1:5081", $"127.0.0.1:{StubPort}"));
        builder.UseSetting("ConnectionStrings:PublisherBackend",
                $"Host=127.0.0.1;Database={_database};Username=postgres;Password=postgres")
            .UseSetting("ConfigHub:FilePath", configHub)
            .UseSetting("Stubs:DataPath", _dataPath)
            .UseSetting("Stubs:ServerPort", StubPort.ToString());
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free port, which is read back from the bound endpoint;
        // disposing the listener releases it.
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async Task<T> Send<T>(IRequest<T> request)
    {
        // Each call gets its own scope, so handlers and the DbContext are not shared across calls.
        using var scope = Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    public async Task<T> Use<TService, T>(Func<TService, Task<T>> call) where TService : notnull
    {
        using var scope = Services.CreateScope();
        return await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public async Task Db(Func<PublisherBackendDbContext, Task> work)
    {
        using var scope = Services.CreateScope();
        await work(scope.ServiceProvider.GetRequiredService<PublisherBackendDbContext>());
    }

    public override async ValueTask DisposeAsync()
    {
        // Deletes this run's database before the base class disposes the host.
        await Db(db => db.Database.EnsureDeletedAsync());
        await base.DisposeAsync();
    }
}

/// <summary>
/// Test classes marked [Collection("host")] share one fixture and do not run in parallel with each
/// other.
/// </summary>
[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture>;
