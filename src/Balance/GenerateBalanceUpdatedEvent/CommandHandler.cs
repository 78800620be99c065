/*
 * Looks up one balance row by customer, publisher and trimmed currency, publishes its current
 * state on the message bus, then posts a scenario event describing it over HTTP. The HTTP post
 * happens only when the publisher's configured event list names EventName. The steps run in that
 * order, so the bus message goes out even when the HTTP post is skipped or fails. A missing row
 * ends the handler before anything is sent.
 */
using Core.Extensions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerManagement.Contracts.Balance.GenerateBalanceUpdatedEvent;
using PublisherBackend.CustomerManagement.Events.Balance.CustomerBalanceUpdated;
using PublisherBackend.Scenarios.Events;
using PublisherBackend.Storage;
using System.Text;

namespace PublisherBackend.CustomerManagement.Balance.GenerateBalanceUpdatedEvent;

public class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly Core.RabbitMqTransport.IBusPublisher<EventOut> _bus;
    private readonly PublisherBackend.ConfigHub.Client.IConfigHubClient _configHub;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<EventHandler> _logger;

    /// <summary>
    /// The same string is checked against the publisher's event list and written into the posted
    /// event's Type.
    /// </summary>
    private const string EventName = "Galnoto.CustomerBalanceUpdated";
    
    public CommandHandler(
        PublisherBackendDbContext dbContext,
        Core.RabbitMqTransport.IBusPublisher<EventOut> bus,
        PublisherBackend.ConfigHub.Client.IConfigHubClient configHub,
        IHttpClientFactory httpClientFactory,
        ILogger<EventHandler> logger)
    {
        _dbContext = dbContext;
        _bus = bus;
        _configHub = configHub;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }
    
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // The lookup passes CancellationToken.None, so it ignores the caller's token. The request
        // currency is trimmed before comparing, so a request for " EUR" matches a row stored as
        // "EUR".
        var balance = await _dbContext.CustomerBalances
            .AsNoTracking()
            .FirstOrDefaultAsync(
                x =>
                    x.CustomerId == request.CustomerId
                    && x.PublisherId == request.PublisherId
                    && x.Currency == request.Currency.Trim(),
                CancellationToken.None);

        if (balance is null)
        {
            return;
        }

        await _bus.Publish(new EventOut(
            balance.CustomerId,
            balance.PublisherId,
            balance.Currency,
            balance.Value,
            balance.CreatedAt,
            balance.UpdatedAt));

        // An empty list, or one without EventName, stops the handler here, after the bus message
        // has already been published.
        var events = await _configHub.GetPublisherEvents(balance.PublisherId);
        
        if (events.Events.Empty() || !events.Events.Contains(EventName))
        {
            return;
        }

        // Each call gets a new GUID Id, so repeating the command posts a distinct event each time.
        // The Definition snapshot leaves out CreatedAt, unlike the bus message.
        var @event = new PublisherBackend.Scenarios.Events.Event
        {
            Id = Guid.NewGuid().ToString(),
            CustomerId = balance.CustomerId,
            PublisherId = balance.PublisherId,
            Type = EventName,
            Definition = JObject.FromObject(new
            {
                balance.CustomerId,
                balance.PublisherId,
                balance.Currency,
                balance.Value,
                balance.UpdatedAt
            })
        };
        
        // Any failure in serializing, creating the client, posting or the status check is logged
        // and swallowed, so the handler still completes normally.
        try
        {
            var message = new StringContent(JsonConvert.SerializeObject(@event), Encoding.UTF8, "application/json");
            var client = await _httpClientFactory.CreateEventHttpClient(_configHub, balance.PublisherId);
            // The path is relative, so it only works if the client created for this publisher has
            // a base address.
            using var response = await client.PostAsync("/v4/events", message, CancellationToken.None);
            // A non-2xx status becomes an exception here, so it reaches the catch below and is
            // logged.
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            _logger.LogError(
                "Exception while processing event '{eventName}' for publisher '{publisherId}' and customer '{customerId}'. {exc}",
                EventName,
                balance.PublisherId,
                balance.CustomerId,
                ex);
        }
    }
}
