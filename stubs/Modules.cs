// Stands in for the back end's other modules (contracts, services and MediatR handlers): customer communications and
// tokens (in-memory stores), accruals (record and log), balance calculation, payroll policies and the minimum cashback
// (answered from the tracks and data of the stand-in data file, StubData), events/operations/integration/platform-sending
// contracts.
using System.Collections.Concurrent;
using Core.Contracts;
using MediatR;
using Newtonsoft.Json.Linq;
using PublisherBackend.AccrualManagement.Contracts;
using PublisherBackend.BalanceCalculation.SurrogateCurrencies;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Dto;
using PublisherBackend.CustomerCommunications.Contracts.GetPage;
using PublisherBackend.Model.Enums;
using Stubs;

namespace PublisherBackend.Model.Enums
{
    public enum CustomerCommunicationType
    {
        Email,
        EMAIL = Email,
        Sms
    }

    public enum PayrollGateway
    {
        Default
    }
}

namespace PublisherBackend.Model
{
    public sealed class Operation
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public Guid PublisherId { get; set; }
        public string CustomerId { get; set; }
        public JObject? Definition { get; set; }
    }

    public sealed class OperationNotExecutedException(string message) : Exception(message);
}

namespace PublisherBackend.Scenarios.Events
{
    public sealed class Event
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public Guid PublisherId { get; set; }
        public string CustomerId { get; set; }
        public JObject? Definition { get; set; }
    }

    public static class EventHttpClientExtensions
    {
        public const string ClientName = "EventHttpClient";

        // The named client (so a test can give it its own handler), based at the config hub's "eventsApi".
        public static async Task<HttpClient> CreateEventHttpClient(this IHttpClientFactory factory, IConfigHubClient hub, Guid publisherId)
        {
            var settings = await hub.GetValue<ApiSettings>("eventsApi", publisherId);
            var client = factory.CreateClient(ClientName);
            client.BaseAddress = new Uri(settings.BaseAddress);
            return client;
        }
    }
}

namespace PublisherBackend.IntegrationEvents
{
    public sealed record CustomerRegisteredEvent(string CustomerId, CustomerRegisteredEvent.UtmOptionValues UtmOptions, Guid PublisherId)
    {
        public sealed record UtmOptionValues(string? Source);
    }
}

namespace PublisherBackend.Platform.Contracts.Campaign
{
    public enum CustomerCampaignPermission
    {
        Allow,
        Deny
    }
}

namespace PublisherBackend.Platform.Contracts.Retailer
{
    public sealed class IdNameDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}

namespace PublisherBackend.PlatformSending.Contracts
{
    public sealed class CampaignPermissionRequest(Guid publisherId)
    {
        public Guid PublisherId { get; } = publisherId;
        public Platform.Contracts.Campaign.CustomerCampaignPermission Permission { get; set; }
        public string CampaignCode { get; set; }
        public string CustomerId { get; set; }
        public string? CampaignMechanicsCode { get; set; }
        public DateTime? StartedAt { get; set; }
    }
}

namespace PublisherBackend.AccrualManagement.Contracts
{
    public sealed class AccrualCreationRequest
    {
        public Guid PublisherId { get; set; }
        public string CustomerId { get; set; }
        public string? Code { get; set; }
        public string? Currency { get; set; }
        public long Amount { get; set; }
        public string? Comment { get; set; }
        public string? ExpirationTrigger { get; set; }
        public DateTime? ExpiredAt { get; set; }
    }
}

namespace PublisherBackend.AccrualManagement
{
    public interface IAccrualManager
    {
        Task CreateAsync(AccrualCreationRequest request);
    }

    // The accrual module is not here: the request is recorded and logged.
    public sealed class RecordingAccrualManager(StubRecords records) : IAccrualManager
    {
        public Task CreateAsync(AccrualCreationRequest request)
        {
            records.Add("accrual", request.Code ?? "", request);
            return Task.CompletedTask;
        }
    }
}

namespace PublisherBackend.BalanceCalculation.SurrogateCurrencies
{
    public sealed class SurrogateCurrenciesOptions
    {
        public SurrogateCurrency[]? Currencies { get; set; }
    }

    public sealed class SurrogateCurrency
    {
        public string Name { get; set; }
    }
}

namespace PublisherBackend.BalanceCalculation
{
    public interface ICustomerBalanceCalculator
    {
        Task<Dictionary<string, long>> GetCustomerBalance(string customerId, Guid publisherId, bool includePenny);
        Task<long> GetSurrogateCurrencyAmount(string customerId, SurrogateCurrency currency, Guid publisherId);
    }

    // The customer's track cashback per currency, floored to hundreds unless includePenny; a surrogate currency's amount
    // is the cashback of the tracks in that currency.
    public sealed class TrackCustomerBalanceCalculator(StubData data) : ICustomerBalanceCalculator
    {
        public Task<Dictionary<string, long>> GetCustomerBalance(string customerId, Guid publisherId, bool includePenny) =>
            Task.FromResult(StubData.CashbackByCurrency(data.Tracks(publisherId, customerId))
                .ToDictionary(x => x.Key, x => includePenny ? x.Value : (long)(Math.Floor(x.Value / 100m) * 100m)));

        public Task<long> GetSurrogateCurrencyAmount(string customerId, SurrogateCurrency currency, Guid publisherId) =>
            Task.FromResult(data.Tracks(publisherId, customerId).Where(t => t.Currency == currency.Name).Sum(t => t.Cashback));
    }
}

namespace PublisherBackend.CustomerPayrollPolicies
{
    public sealed record CustomerFraudReport(bool HasRed);

    public interface ICustomerFraudInfoRetriever
    {
        Task<CustomerFraudReport> GetCustomerFraudReportAsync(string customerId, Guid publisherId, CancellationToken ct = default);
        Task<long> GetMinimalCashbackAmount(Guid publisherId, string customerId);
    }

    // A listed customer has a red report; the publisher's minimal cashback amount, 0 when it has none.
    public sealed class DataCustomerFraudInfoRetriever(StubData data) : ICustomerFraudInfoRetriever
    {
        public Task<CustomerFraudReport> GetCustomerFraudReportAsync(string customerId, Guid publisherId, CancellationToken ct = default) =>
            Task.FromResult(new CustomerFraudReport(data.Read().RedFraudCustomers.Contains(new StubCustomer(publisherId, customerId))));

        public Task<long> GetMinimalCashbackAmount(Guid publisherId, string customerId) =>
            Task.FromResult(data.Read().MinimalCashbackAmounts.GetValueOrDefault(publisherId));
    }
}

namespace PublisherBackend.PayrollManagement.Contracts.PayrollCreationStatus
{
    public static class GetCustomerMinimumCashback
    {
        public sealed record Query(Guid PublisherId, string CustomerId, string? Currency) : IRequest<Result>;

        public sealed record Result(bool Satisfied)
        {
            public bool IsSatisfied() => Satisfied;
        }

        // Satisfied when the customer's track cashback in the currency (in any one, when none is asked) reaches the
        // publisher's minimal cashback amount.
        public sealed class Handler(StubData data, CustomerPayrollPolicies.ICustomerFraudInfoRetriever fraudInfo) : IRequestHandler<Query, Result>
        {
            public async Task<Result> Handle(Query q, CancellationToken ct) => new(StubData.CashbackByCurrency(data.Tracks(q.PublisherId, q.CustomerId)
                    .Where(t => q.Currency == null || t.Currency == q.Currency)).Values.DefaultIfEmpty(0).Max()
                >= await fraudInfo.GetMinimalCashbackAmount(q.PublisherId, q.CustomerId));
        }
    }
}

namespace PublisherBackend.TokenRetriever.Contracts
{
    // Tokens of customers, kept in memory.
    public sealed class TokenStore
    {
        public ConcurrentDictionary<(Guid PublisherId, string CustomerId), string> Tokens { get; } = new();
    }

    public static class SberIdGetOrCreateToken
    {
        public sealed class Command : IRequest<Result>
        {
            public Guid PublisherId { get; set; }
            public string CustomerId { get; set; }
        }

        public sealed record Result(string Token);

        public sealed class Handler(TokenStore store) : IRequestHandler<Command, Result>
        {
            public Task<Result> Handle(Command request, CancellationToken ct) => Task.FromResult(new Result(
                store.Tokens.GetOrAdd((request.PublisherId, request.CustomerId), _ => Guid.NewGuid().ToString("N"))));
        }
    }

    public static class DeleteCustomerTokens
    {
        public sealed record Command(string CustomerId, Guid PublisherId) : IRequest;

        public sealed class Handler(TokenStore store) : IRequestHandler<Command>
        {
            public Task<Unit> Handle(Command request, CancellationToken ct)
            {
                store.Tokens.TryRemove((request.PublisherId, request.CustomerId), out _);
                return Unit.Task;
            }
        }
    }
}

namespace PublisherBackend.CustomerCommunications.Contracts
{
    public sealed class CommunicationChannel
    {
        public CustomerCommunicationType Type { get; set; }
        public JObject Def { get; set; }
    }

    public sealed class DefEmail
    {
        public string Email { get; set; }
    }

    public sealed class DefPhone
    {
        public string Code { get; set; }
        public string Number { get; set; }
    }

    // Communication channels of customers, kept in memory.
    public sealed class CommunicationStore
    {
        public ConcurrentDictionary<(Guid PublisherId, string CustomerId), ResultElement[]> Channels { get; } = new();
    }

    public static class UpdateChannelsNoChecks
    {
        public sealed record Command(Guid PublisherId, string CustomerId, List<CommunicationChannel> Channels) : IRequest;

        // Without checks: each given channel replaces the one of its type and counts as confirmed.
        public sealed class Handler(CommunicationStore store) : IRequestHandler<Command>
        {
            public Task<Unit> Handle(Command request, CancellationToken ct)
            {
                var given = request.Channels.Select(c => new ResultElement(c.Type, c.Def, true)).ToArray();
                store.Channels.AddOrUpdate((request.PublisherId, request.CustomerId), given,
                    (_, old) => old.Where(o => given.All(g => g.Type != o.Type)).Concat(given).ToArray());
                return Unit.Task;
            }
        }
    }

    public static class DeleteCustomerCommunications
    {
        public sealed record Command(Guid PublisherId, string CustomerId) : IRequest;

        public sealed class Handler(CommunicationStore store) : IRequestHandler<Command>
        {
            public Task<Unit> Handle(Command request, CancellationToken ct)
            {
                store.Channels.TryRemove((request.PublisherId, request.CustomerId), out _);
                return Unit.Task;
            }
        }
    }
}

namespace PublisherBackend.CustomerCommunications.Contracts.GetPage
{
    public sealed record ResultElement(CustomerCommunicationType Type, JObject Def, bool IsConfirmed);

    public sealed record Query(Guid PublisherId, string CustomerId) : IRequest<PageableReadOnlyCollection<ResultElement>>;

    public sealed class QueryHandler(Contracts.CommunicationStore store) : IRequestHandler<Query, PageableReadOnlyCollection<ResultElement>>
    {
        public Task<PageableReadOnlyCollection<ResultElement>> Handle(Query request, CancellationToken ct)
        {
            var items = store.Channels.GetValueOrDefault((request.PublisherId, request.CustomerId)) ?? [];
            return Task.FromResult(new PageableReadOnlyCollection<ResultElement>(items.Length, items));
        }
    }
}

namespace PublisherBackend.CustomerCommunications.Contracts.Get
{
    public sealed record Query(string CustomerId, Guid PublisherId, CustomerCommunicationType Type, string? Value, bool? IsConfirmed)
        : IRequest<ResultElement>;

    // The customer's channel of that type, or an unconfirmed empty one.
    public sealed class QueryHandler(Contracts.CommunicationStore store) : IRequestHandler<Query, ResultElement>
    {
        public Task<ResultElement> Handle(Query request, CancellationToken ct) => Task.FromResult(
            store.Channels.GetValueOrDefault((request.PublisherId, request.CustomerId))?.FirstOrDefault(x => x.Type == request.Type)
            ?? new ResultElement(request.Type, new JObject(), false));
    }
}
