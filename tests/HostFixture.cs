using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement.Tests;

// The host's own wiring on a database of this test run, dropped at the end.
public sealed class HostFixture : WebApplicationFactory<Program>
{
    private readonly string _database = "customer_management_test_" + Guid.NewGuid().ToString("N");

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.UseSetting("ConnectionStrings:PublisherBackend",
            $"Host=127.0.0.1;Database={_database};Username=postgres;Password=postgres");

    public async Task<T> Send<T>(IRequest<T> request)
    {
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
        await Db(db => db.Database.EnsureDeletedAsync());
        await base.DisposeAsync();
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture>;
