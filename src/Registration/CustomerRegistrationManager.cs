/*
 * Registers a customer for a publisher, or refreshes an existing registration, while holding a
 * per-customer lock. A new registration gets a database row and a "CustomerRegistered" operation
 * posted over HTTP inside one database transaction, and the commit happens only once that post
 * succeeds. After the commit it may create a welcome-bonus accrual and post bonus and creation
 * events, then publishes campaign permissions and a registered event on the bus. Any exception
 * rolls back if a transaction is still current, counts the failure, posts a "RollbackRegistration"
 * event and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using AutoMapper;
using Core.Extensions;
using Core.Locking;
using Core.RabbitMqTransport;
using Core.Serialization;
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.AccrualManagement;
using PublisherBackend.AccrualManagement.Contracts;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerManagement.UtmSourcing;
using PublisherBackend.IntegrationEvents;
using PublisherBackend.Model;
using PublisherBackend.PlatformSending.Contracts;
using PublisherBackend.Scenarios.Events;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using Prometheus;

namespace PublisherBackend.CustomerManagement.Registration;

/// <summary>
/// Each call uses the injected DbContext, so the tracked entities and the transaction belong to one
/// call's unit of work.
/// </summary>
public class CustomerRegistrationManager : ICustomerRegistrationManager
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly ILockManager _lockManager;
    private readonly IJsonObjectConverter<IReadOnlyDictionary<string, string>> _queryParametersObjectConverter;
    private readonly ICustomerSourceRetriever _sourceRetriever;
    private readonly IAccrualManager _accrualManager;
    private readonly IMapper _mapper;
    private readonly IBusPublisher<CustomerRegisteredEvent> _customerRegisteredPublisher;
    private readonly IConfigHubClient _configHub;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IBusPublisher<CampaignPermissionRequest> _campaignPermissionPublisher;

    public CustomerRegistrationManager(
        PublisherBackendDbContext dbContext,
        ILockManager lockManager,
        IJsonObjectConverter<IReadOnlyDictionary<string, string>> queryParametersObjectConverter,
        ICustomerSourceRetriever sourceRetriever,
        IAccrualManager accrualManager,
        IMapper mapper,
        IBusPublisher<CustomerRegisteredEvent> customerRegisteredPublisher,
        IConfigHubClient configHub,
        IHttpClientFactory httpClientFactory,
        IBusPublisher<CampaignPermissionRequest> campaignPermissionPublisher)
    {
        _dbContext = dbContext;
        _lockManager = lockManager;
        _queryParametersObjectConverter = queryParametersObjectConverter;
        _sourceRetriever = sourceRetriever;
        _accrualManager = accrualManager;
        _mapper = mapper;
        _customerRegisteredPublisher = customerRegisteredPublisher;
        _configHub = configHub;
        _httpClientFactory = httpClientFactory;
        _campaignPermissionPublisher = campaignPermissionPublisher;
    }
    /// <summary>
    /// This counter is static, so every instance adds to the same series, which is split by the
    /// publisher id label. It counts each exception caught in the new-customer path.
    /// </summary>
    private static readonly Counter FailedRegistrationCall = Metrics.CreateCounter("bl_publisher_customer_management_failed_registration", "Has failed registration.", labelNames:new[] {"publisher_id"});

    public async Task TryRegisterCustomer(RegistrationRequest request)
    {

        Check.NotNullOrWhiteSpace(request.CustomerId, nameof(request.CustomerId));

        // The lock key holds only the customer id, so two calls with the same customer id queue on
        // one key even when their publisher ids differ. The lock is released when the method
        // returns or throws.
        using var @lock = await _lockManager.TryAcquire(@$"customer.registration.{request.CustomerId}", null, null, null);

        // A null ExternalId or ExternalPlatform makes the lifted comparison false, so the link is
        // skipped. An ExternalId of 101 characters is skipped as well.
        if (request.ExternalId?.Length <= 100 && request.ExternalPlatform?.Length <= 50)
        {
            // The lookup matches all four key values, so repeated calls with the same ids add only
            // one link row.
            var customerExternalId = await _dbContext.CustomerExternalIds
               .SingleOrDefaultAsync(o =>
                    o.PublisherId == request.PublisherId &&
                    o.CustomerId == request.CustomerId &&
                    o.ExternalPlatformId == request.ExternalPlatform &&
                    o.ExternalId == request.ExternalId);

            if (customerExternalId == null)
            {
                // The link is only tracked here. It is saved by SaveChangesAsync at the update
                // path, or within the transaction for a new customer.
                _dbContext.CustomerExternalIds.Add(new CustomerExternalId
                {
                    CreatedAt = DateTime.UtcNow,
                    CustomerId = request.CustomerId,
                    ExternalId = request.ExternalId,
                    ExternalPlatformId = request.ExternalPlatform,
                    PublisherId = request.PublisherId
                });
            }
        }

        // Soft-deleted registrations are filtered out, so a customer whose only row is deleted
        // goes on to create a new registration.
        var customer = await _dbContext.CustomerRegistrations
            .NotDeleted()
            .SingleOrDefaultAsync(o => o.CustomerId == request.CustomerId && o.PublisherId == request.PublisherId);

        // For an existing customer, a field is overwritten only when the request value is not
        // blank, so a FirstName of " " keeps the stored name. This path posts no events and never
        // opens the transaction.
        if (customer != null)
        {
            if (!string.IsNullOrWhiteSpace(request.PayrollDestination))
            {
                customer.PayrollDestination = request.PayrollDestination;
            }
            if (!string.IsNullOrWhiteSpace(request.ConsumerId))
            {
                customer.ConsumerId = request.ConsumerId;
            }
            if (!string.IsNullOrWhiteSpace(request.FirstName))
            {
                customer.FirstName = request.FirstName;
            }
            if (!string.IsNullOrWhiteSpace(request.LastName))
            {
                customer.LastName = request.LastName;
            }

            await _dbContext.SaveChangesAsync();
            return;
        }

        // GalnotoId is the uppercase hex of the MD5 hash of Environment followed by CustomerId.
        // Environment "A" with CustomerId "1" hashes the string "A1", and the 16 hash bytes become
        // 32 hex characters. The same pair always yields the same id.
        using var md5 = MD5.Create();
        var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(request.Environment + request.CustomerId));
        var galnotoId = string.Join(string.Empty, hash.Select(x => x.ToString("X2")));

        // The client is created before the try, so the catch block can use it to post the rollback
        // event. If creating it fails, nothing is counted and no rollback event is sent.
        var httpClient = await _httpClientFactory.CreateEventHttpClient(_configHub, request.PublisherId);

        // The transaction spans the insert and the "CustomerRegistered" post, so a failed post
        // leaves no committed registration row.
        await using var transaction = await _dbContext.Database.BeginTransactionAsync();

        try
        {
            var newCustomer = new CustomerRegistration
            {
                Id = Guid.NewGuid(),
                GalnotoId = galnotoId,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
                CustomerId = request.CustomerId,
                QueryParameters = request.QueryParameters == null ? null : _queryParametersObjectConverter.Serialize(request.QueryParameters),
                PayrollDestination = request.PayrollDestination,
                ConsumerId = request.ConsumerId,
                PhoneHash = request.PhoneHash == null
                    ? null
                    : new CustomerPhoneHash
                    {
                        Type = request.PhoneHash.Type,
                        Value = request.PhoneHash.Value,
                        PublisherId = request.PublisherId
                    },
                FirstName = request.FirstName,
                LastName = request.LastName,
                PublisherId = request.PublisherId
            };

            // AdditionalInformation is set only when RedirectId is present. It is also copied into
            // the operation and event definitions below, where it is otherwise null.
            if (!string.IsNullOrEmpty(request.RedirectId))
            {
                newCustomer.AdditionalInformation = JObject.FromObject(new
                {
                    RedirectId = request.RedirectId
                });
            }

            // The mapped UTM options get their own new id and the request's publisher. Webmaster
            // is copied from Wmid explicitly.
            if (request.UtmOptions != null)
            {
                newCustomer.UtmOptions = _mapper.Map<CustomerRegistrationUtmOptions>(request.UtmOptions);
                newCustomer.UtmOptions.Id = Guid.NewGuid();
                newCustomer.UtmOptions.PublisherId = request.PublisherId;
                newCustomer.UtmOptions.Webmaster = request.UtmOptions.Wmid;
            }

            // The source option decides the welcome bonus and the campaign permissions below. When
            // none is found, CustomerSourceOptionId stays null and both steps are skipped.
            var customerSourceOption = await _sourceRetriever.GetForCustomerAndExplicitUtmOptions(request.CustomerId, request.PublisherId, request.UtmOptions);
            newCustomer.CustomerSourceOptionId = customerSourceOption?.Id;

            _dbContext.Add(newCustomer);

            // The rows written here, including any new external-id link, stay uncommitted until
            // the commit after a successful post.
            await _dbContext.SaveChangesAsync();

            var registrationEvent = new Operation
            {
                Id = Guid.NewGuid().ToString("N"),
                Type = "CustomerRegistered",
                PublisherId = request.PublisherId,
                CustomerId = request.CustomerId,
                Definition = JObject.FromObject(new
                {
                    PublisherId = request.PublisherId,
                    CustomerId = request.CustomerId,
                    UnauthorizedCustomerId = request.UnauthorizedCustomerId,
                    AdditionalInformation = newCustomer.AdditionalInformation,
                    QueryParameters = request.QueryParameters,
                    CoreData = request.RequestBody
                })
            };

            var registrationBody = new StringContent(JsonConvert.SerializeObject(registrationEvent), Encoding.UTF8, "application/json");

            // The request path is relative, so it relies on the base address configured by
            // CreateEventHttpClient for this publisher.
            var registrationResult = await httpClient.PostAsync("/v4/operations", registrationBody);

            // A non-success status throws into the catch block, where the still-open transaction
            // is rolled back and the insert is undone.
            if (!registrationResult.IsSuccessStatusCode)
            {
                throw new OperationNotExecutedException(
                    $"Request for publisher {request.PublisherId} body {registrationBody} executed with status code {registrationResult.StatusCode}");
            }

            // Every step after this commit runs against an already saved registration.
            await transaction.CommitAsync();

            // A bonus is granted only when a source option exists and its amount is above zero. An
            // amount of 0 means no accrual and no "CustomerBonusesIncome" event.
            if (customerSourceOption != null && customerSourceOption.WelcomeBonusAmount > 0)
            {
                await _accrualManager.CreateAsync(new AccrualCreationRequest
                {
                    CustomerId = request.CustomerId,
                    Currency = customerSourceOption.WelcomeBonusCurrency,
                    Amount = customerSourceOption.WelcomeBonusAmount,
                    Comment = customerSourceOption.WelcomeBonusComment,
                    ExpirationTrigger = customerSourceOption.AccrualExpirationTrigger,
                    ExpiredAt = customerSourceOption.AccrualExpirationTimespan == null
                        ? null
                        : DateTime.UtcNow + customerSourceOption.AccrualExpirationTimespan,
                    PublisherId = request.PublisherId,
                    Code = "WelcomeBonus"
                });

                var incomeEvent = new Event
                {
                    Id = Guid.NewGuid().ToString("N"),
                    CustomerId = request.CustomerId,
                    PublisherId = request.PublisherId,
                    Type = "CustomerBonusesIncome",
                    Definition = JObject.FromObject(new
                    {
                        CustomerId = request.CustomerId,
                        CustomerBonusAmount = customerSourceOption.WelcomeBonusAmount
                    })
                };

                var incomeBody = new StringContent(JsonConvert.SerializeObject(incomeEvent), Encoding.UTF8, "application/json");

                // The response status of this post is not checked, unlike the status of the
                // registration operation.
                await httpClient.PostAsync("/v4/events", incomeBody);
            }

            var registeredEvent = new Event
            {
                Id = Guid.NewGuid().ToString("N"),
                CustomerId = request.CustomerId,
                PublisherId = request.PublisherId,
                Type = "CustomerCreated",
                Definition = JObject.FromObject(new
                {
                    CustomerId = request.CustomerId,
                    UnauthorizedCustomerId = request.UnauthorizedCustomerId,
                    PublisherId = request.PublisherId,
                    AdditionalInformation = newCustomer.AdditionalInformation,
                    QueryParameters = request.QueryParameters,
                    CoreData = request.RequestBody
                })
            };

            var requestBody = new StringContent(JsonConvert.SerializeObject(registeredEvent), Encoding.UTF8, "application/json");
            // "CustomerCreated" is posted after any bonus income event, so a customer with a bonus
            // produces the income event first.
            await httpClient.PostAsync("/v4/events", requestBody);

            // Campaign links with a DeletedAt value are excluded. The list is null when no source
            // option was found, and NotEmpty gates the loop.
            var offers = customerSourceOption?.CustomerSourceOptionCampaigns
                .Where(x => !x.DeletedAt.HasValue)
                .ToList();

            if (offers.NotEmpty())
            {
                foreach (var offer in offers)
                {
                    // A link flagged IsDenied becomes a Deny permission and any other link becomes
                    // Allow. StartedAt is taken from the link.
                    var campaignPermission = new CampaignPermissionRequest(request.PublisherId)
                    {
                        Permission = offer.IsDenied ? Platform.Contracts.Campaign.CustomerCampaignPermission.Deny : Platform.Contracts.Campaign.CustomerCampaignPermission.Allow,
                        CampaignCode = offer.Campaign.Code,
                        CustomerId = request.CustomerId,
                        CampaignMechanicsCode = null,
                        StartedAt = offer.PermissionStartedAt
                    };

                    await _campaignPermissionPublisher.Publish(campaignPermission);
                }
            }

            // The UTM source is null when the request carried no UTM options.
            var customerRegisteredEvent = new CustomerRegisteredEvent(
                request.CustomerId,
                new CustomerRegisteredEvent.UtmOptionValues(newCustomer.UtmOptions?.Source),
                request.PublisherId);

            await _customerRegisteredPublisher.Publish(customerRegisteredEvent);
        }
        catch (Exception)
        {
            // Rollback runs only while the context still reports a current transaction.
            if (_dbContext.Database.CurrentTransaction != null)
                await transaction.RollbackAsync();
            FailedRegistrationCall.WithLabels(new[] { request.PublisherId.ToString() }).Inc();
            var @event = new Event
            {
                Id = Guid.NewGuid().ToString("N"),
                CustomerId = request.CustomerId,
                PublisherId = request.PublisherId,
                Type = "RollbackRegistration"
            };

            var requestBody = new StringContent(JsonConvert.SerializeObject(@event), Encoding.UTF8, "application/json");
            await httpClient.PostAsync("/v4/events", requestBody);

            // A bare throw rethrows the original exception with its stack trace after the metric
            // and the rollback event.
            throw;
        }
    }
}
