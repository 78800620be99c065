// Registers every stand-in of stubs/ (outside libraries, other modules, outside servers).
using Core.Cloud.Storage;
using Core.CustomerProperties;
using Core.Locking;
using Core.RabbitMqTransport;
using Core.RedisStorage;
using Core.Serialization;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PublisherBackend.AccrualManagement;
using PublisherBackend.BalanceCalculation;
using PublisherBackend.BalanceCalculation.SurrogateCurrencies;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerCardRegistration;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerPayrollPolicies;
using PublisherBackend.Scenarios.Events;
using PublisherBackend.TokenRetriever.Contracts;

namespace Stubs;

public static class StubsServiceCollectionExtensions
{
    public static readonly string[] PlatformClientNames =
        ["PlatformTracksRetriever", "PlatformCustomerPropertiesSender", "PlatformCustomerExternIdService"];

    public static IServiceCollection AddStubs(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddMediatR(typeof(StubsMarker).Assembly);
        services.AddSingleton<StubRecords>();
        services.AddSingleton(new StubData(configuration));
        services.AddSingleton<TokenStore>();
        services.AddSingleton<CommunicationStore>();
        services.AddSingleton<ILockManager, InProcessLockManager>();
        services.AddSingleton(typeof(IBusPublisher<>), typeof(RecordingBusPublisher<>));
        services.AddSingleton(typeof(IJsonObjectConverter<>), typeof(NewtonsoftJsonObjectConverter<>));
        services.AddSingleton<IAssetManager>(new LocalFolderAssetManager(configuration));
        services.AddSingleton<IRedisDatabaseProvider>(new RedisDatabaseProvider(configuration));
        services.AddSingleton<IConfigHubClient>(new FileConfigHubClient(configuration));
        services.AddSingleton<ICustomerPropertyIdProvider, CustomerPropertyIdProvider>();
        services.AddSingleton<IAccrualManager, RecordingAccrualManager>();
        services.AddSingleton<ICustomerBalanceCalculator, TrackCustomerBalanceCalculator>();
        services.AddSingleton<ICustomerFraudInfoRetriever, DataCustomerFraudInfoRetriever>();
        services.AddSingleton<ICardRegistrationProvider, TestCardRegistrationProvider>();
        services.Configure<SurrogateCurrenciesOptions>(configuration.GetSection(nameof(SurrogateCurrenciesOptions)));
        foreach (var name in PlatformClientNames.Append(EventHttpClientExtensions.ClientName))
            services.AddHttpClient(name);
        return services;
    }
}
