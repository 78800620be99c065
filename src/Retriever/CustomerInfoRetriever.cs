/*
 * Builds a customer's profile for one publisher by combining the stored registration, expirable
 * accruals, the balance (base plus configured surrogate currencies), the fraud report, properties,
 * cards, communications and tags. GetAsync loads publisher settings and name, throws not-found
 * when no registration matches, then computes expiry data and gathers the other pieces through the
 * injected services and mediator queries. It reuses GetBalanceAsync for the balance.
 * GetStatusAsync separately reports whether the customer's email communication is confirmed.
 */
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using PublisherBackend.BalanceCalculation;
using PublisherBackend.BalanceCalculation.SurrogateCurrencies;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Extensions;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerCommunications.Contracts.Get;
using PublisherBackend.CustomerManagement.Contracts.Info;
using PublisherBackend.CustomerManagement.CustomerCards;
using PublisherBackend.CustomerManagement.CustomerProperties;
using PublisherBackend.CustomerManagement.Contracts.Tag;
using PublisherBackend.CustomerPayrollPolicies;
using PublisherBackend.Model.Enums;
using PublisherBackend.PayrollManagement.Contracts.PayrollCreationStatus;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
namespace PublisherBackend.CustomerManagement.Retriever;

public class CustomerInfoRetriever : ICustomerInfoRetriever
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly ICustomerBalanceCalculator _customerBalanceCalculator;
    private readonly ICustomerFraudInfoRetriever _customerFraudInfoRetriever;
    private readonly IPropertyManager _propertyManager;
    private readonly ICustomerCardManager _cardManager;
    private readonly IConfigHubClient _configHub;
    private readonly IMediator _mediator;

    /// <summary>
    /// Application-level default, used only when ConfigHub returns no per-publisher email
    /// verification setting.
    /// </summary>
    private readonly CommunicationChannelsVerificationConfig _communicationChannelsVerificationOptions;
    /// <summary>
    /// Surrogate currencies added on top of the calculated balance; when null or empty, the balance
    /// is returned as calculated.
    /// </summary>
    private readonly SurrogateCurrenciesOptions _surrogateCurrencies;

    public CustomerInfoRetriever(
        PublisherBackendDbContext dbContext,
        ICustomerBalanceCalculator customerBalanceCalculator,
        ICustomerFraudInfoRetriever customerFraudInfoRetriever,
        IPropertyManager propertyManager,
        ICustomerCardManager cardManager,
        IOptions<SurrogateCurrenciesOptions> surrogateCurrencies,
        IConfigHubClient configHub,
        IMediator mediator,
        IOptions<CommunicationChannelsVerificationConfig> communicationChannelsVerificationOptions)
    {
        _dbContext = dbContext;
        _customerBalanceCalculator = customerBalanceCalculator;
        _customerFraudInfoRetriever = customerFraudInfoRetriever;
        _propertyManager = propertyManager;
        _cardManager = cardManager;
        _configHub = configHub;
        _surrogateCurrencies = surrogateCurrencies.Value;
        _mediator = mediator;
        _communicationChannelsVerificationOptions = communicationChannelsVerificationOptions.Value;
    }

    public async Task<CustomerInfo> GetAsync(
        string customerId,
        Guid publisherId,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(customerId))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(customerId));

        var settings = await _configHub.GetPublisherSettings(publisherId);
        var publisherName = await _configHub.GetString("publisherName", publisherId);
        var customerModel = await _dbContext
            .CustomerRegistrations
            .Include(x => x.MarketplacesEmails)
            .FirstOrDefaultAsync(x => x.CustomerId == customerId && x.PublisherId == publisherId, ct);

        if (customerModel == null)
        {
            // The message prefers the readable publisher name and falls back to the GUID when the
            // name is null or whitespace.
            var notFoundPublisherIdentifier = !string.IsNullOrWhiteSpace(publisherName)
                ? publisherName
                : publisherId.ToString();

            throw new Core.Exceptions.NotFoundException($"Customer with ID '{customerId}' not found for publisher '{notFoundPublisherIdentifier}'.");
        }

        // Earliest-expiring non-deleted accrual across all currencies, or null when none has an
        // expiry date.
        var nearestExpirableAccrual = await _dbContext.Accruals.NotDeleted()
            .Where(o => o.CustomerId == customerId && o.PublisherId == publisherId)
            .Where(o => o.ExpiredAt != null)
            .OrderBy(o => o.ExpiredAt)
            .FirstOrDefaultAsync(ct);

        // Loads the same non-deleted accruals with an expiry, grouped by currency, for the
        // per-currency summary below.
        var expiringCurrencyAmounts = await _dbContext.Accruals.NotDeleted()
            .Where(x => x.CustomerId == customerId && x.PublisherId == publisherId)
            .Where(x => x.ExpiredAt != null)
            .GroupBy(x => x.Currency)
            .ToListAsync(ct);

        var nearestExpiringCurrencyAmounts = new Dictionary<string, ExpiringAmount>();
        foreach (var currencyAmounts in expiringCurrencyAmounts)
        {
            // Each group from GroupBy has at least one element, so this is never null.
            var nearestExpiringAccrual = currencyAmounts.MinBy(a => a.ExpiredAt);

            // Sums every accrual expiring on the same calendar date as the earliest one, not only
            // at the same instant. For example, USD accruals of 10 expiring day X at 09:00, 5 on
            // day X at 18:00 and 20 on day X+1 give USD = 15 on day X.
            var nearestExpiringAccrualsSum = currencyAmounts.Where(x => x.ExpiredAt.Value.Date == nearestExpiringAccrual.ExpiredAt.Value.Date)
                .Sum(a => a.Amount);

            // Currency keys come from GroupBy and are unique, so TryAdd never skips an entry.
            nearestExpiringCurrencyAmounts.TryAdd(currencyAmounts.Key, new(nearestExpiringAccrualsSum, nearestExpiringAccrual.ExpiredAt.Value.Date));
        }

        var fraudReport = await _customerFraudInfoRetriever.GetCustomerFraudReportAsync(customerId, publisherId, ct);

        var balance = await GetBalanceAsync(customerId, publisherId, ct);

        var properties = await _propertyManager.GetAll(customerId, publisherId, ct);

        var cards = await _cardManager.FetchCustomerCards(customerId, publisherId, ct);

        // This lookup is sent with CancellationToken.None, so cancelling ct does not cancel it.
        var comms = await _mediator.Send(new PublisherBackend.CustomerCommunications.Contracts.GetPage.Query(publisherId, customerId), CancellationToken.None);

        bool? isEmailVerified = null;

        // The per-publisher ConfigHub value wins; when it or its Email section is null, the
        // application option decides. The check also requires the customer to have an email, so
        // isEmailVerified stays null when verification is off or there is no email.
        if (((await _configHub.GetValue<CommunicationChannelsVerificationConfig>(
                    "customerManagement.communicationChannelsVerification",
                    publisherId,
                    false)
                )?.Email?.IsEnabled ?? _communicationChannelsVerificationOptions.Email.IsEnabled)
            && !string.IsNullOrEmpty(customerModel.Email))
        {
            // A confirmed EMAIL communication counts as verified; otherwise the stored
            // registration flag decides.
            isEmailVerified =
                comms.Items.Any(x => x.Type == CustomerCommunicationType.EMAIL && x.IsConfirmed);

            if (!isEmailVerified.Value)
                isEmailVerified = customerModel.IsEmailVerified;
        }

        // In the payroll status, a missing MinimalPayrollAmount is treated as 0.
        // InsufficientBalance is true only when no currency reaches it: with a minimum of 50, a
        // balance of USD 30 and EUR 60 gives false, while an empty balance gives true. IsBlocked
        // mirrors the fraud report's red flag.
        return new CustomerInfo
        {
            CustomerId = customerId,
            BrandlinkId = customerModel.BrandlinkId,
            CurrentRewardAmount = balance.CurrentRewardAmount,
            NearestExpirableAccrual = nearestExpirableAccrual is null ? null : new ExpirableAccrual
            {
                ExpiresAt = nearestExpirableAccrual.ExpiredAt.GetValueOrDefault(),
                Amount = nearestExpirableAccrual.Amount,
                ExpirationTrigger = nearestExpirableAccrual.ExpirationTrigger,
                Currency = nearestExpirableAccrual.Currency
            },
            NearestExpiringCurrencyAmount = nearestExpiringCurrencyAmounts,
            PayrollsCreationAbilityStatus = new PayrollsCreationAbilityStatus
            {
                IsBlocked = fraudReport.HasRed,
                NotEnoughCashback = !(await _mediator.Send(new GetCustomerMinimumCashback.Query(publisherId, customerId, null), ct)).IsSatisfied(),
                MinimalPayrollAmount = settings.MinimalPayrollAmount ?? 0,
                InsufficientBalance = !balance.CurrentRewardAmount.Any(x => x.Value >= (settings.MinimalPayrollAmount ?? 0)),
                MinimalCashbackAmount = await _customerFraudInfoRetriever.GetMinimalCashbackAmount(publisherId, customerId),
                MinimalCashbackCurrency = settings.MinimumCashbackCurrency
            },
            Properties = properties,
            Cards = cards,
            FirstName = customerModel.FirstName,
            Email = customerModel.Email,
            PhoneCode = customerModel.PhoneCode,
            PhoneNumber = customerModel.PhoneNumber,
            IsEmailVerified = isEmailVerified,
            HaveMarketplacesEmails = customerModel.MarketplacesEmails?.Any() ?? false,
            CustomerCommunications = comms.Items.ToList(),
            Tags = await _mediator.Send(new GetAllQuery(publisherId, customerId))
        };
    }
    
    /// <summary>
    /// Gets the base balance from the calculator and then adds each configured surrogate currency's
    /// amount under that currency's name. For example, a base of USD 100 and a surrogate "pts"
    /// amount of 40 gives USD 100 and pts 40; if the base already held pts 10, the result is pts
    /// 50.
    /// </summary>
    public async Task<CustomerBalance> GetBalanceAsync(
        string customerId,
        Guid publisherId,
        CancellationToken ct)
    {
        var customerBalance = await _customerBalanceCalculator.GetCustomerBalance(customerId, publisherId, true);

        // With no surrogate currencies configured, the calculator's dictionary is wrapped as is.
        if (_surrogateCurrencies?.Currencies == null || _surrogateCurrencies?.Currencies.Length == 0)
        {
            return new CustomerBalance(customerId, customerBalance);
        }

        foreach (var currency in _surrogateCurrencies.Currencies)
        {
            var amount = await _customerBalanceCalculator.GetSurrogateCurrencyAmount(customerId, currency, publisherId);
            // Creates a zero entry first so the += below has a key to add to.
            if (!customerBalance.ContainsKey(currency.Name))
            {
                customerBalance.Add(currency.Name, 0);
            }

            customerBalance[currency.Name] += amount;
        }

        return new CustomerBalance(customerId, customerBalance);
    }

    /// <summary>
    /// Reports only email confirmation: it asks the mediator for the customer's EMAIL communication
    /// and returns its IsConfirmed flag. The request is sent with CancellationToken.None rather
    /// than ct.
    /// </summary>
    public async Task<CustomerStatus> GetStatusAsync(
        string customerId,
        Guid publisherId,
        CancellationToken ct = default)
    {
        var email = await _mediator.Send(new Query(
            customerId, 
            publisherId, 
            CustomerCommunicationType.EMAIL,
            null,
            null),
            CancellationToken.None);

        return new CustomerStatus(email.IsConfirmed);
    }
}
