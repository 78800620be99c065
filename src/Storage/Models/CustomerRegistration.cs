/*
 * EF Core model of a registered customer and the rows around it. Besides its Id,
 * CustomerRegistration has an alternate key (CustomerId, PublisherId), set in the DbContext, and
 * the marketplace emails, balances and external ids join on that pair, not on Id. PhoneHash is an
 * owned type stored in the registration's own row. UtmOptions is a separate one-to-one row found
 * through a shadow UtmOptionsId column. Consent flags are nullable, so null means no answer is
 * recorded.
 */
using Core.Storage.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace PublisherBackend.Storage.Models;

public class CustomerRegistration : IDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    /// <summary>
    /// With PublisherId, forms the unique alternate key, so a customer id occurs once per
    /// publisher.
    /// </summary>
    public string CustomerId { get; set; }
    public string? GalnotoId { get; set; }
    public string? BrandlinkId { get; set; }
    public string? ConsumerId { get; set; }
    public string? QueryParameters { get; set; }
    public string? PayrollDestination { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public bool? IsEmailVerified { get; set; }
    public string? PhoneCode { get; set; }
    public string? PhoneNumber { get; set; }
    public bool? AgreesOnPersonalDataProcess { get; set; }
    public bool? AgreesOnLoyalty { get; set; }
    public bool? AgreesOnAdvertisements { get; set; }
    public JObject? AdditionalInformation { get; set; }
    /// <summary>
    /// Owned: its Type, Value and PublisherId become columns of the registration's table, not a
    /// table of their own.
    /// </summary>
    public CustomerPhoneHash? PhoneHash { get; set; }
    /// <summary>
    /// Optional one-to-one link; the key sits on the registration as the shadow property
    /// UtmOptionsId.
    /// </summary>
    public CustomerRegistrationUtmOptions? UtmOptions { get; set; }
    public Guid? CustomerSourceOptionId { get; set; }
    public CustomerSourceOption? CustomerSourceOption { get; set; }
    /// <summary>
    /// Joined on (CustomerId, PublisherId). These collections have no initializer, so they are null
    /// on a new object unless they are set or loaded.
    /// </summary>
    public ICollection<DbMarketplaceEmail> MarketplacesEmails { get; set; }
    public ICollection<CustomerBalance> CustomerBalances { get; set; }
    public ICollection<CustomerExternalId> CustomerExternalIds { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}

/// <summary>
/// Has no key of its own; it exists only as the owned part of a registration.
/// </summary>
public class CustomerPhoneHash
{
    public string? Type { get; set; }
    public string? Value { get; set; }
    public Guid PublisherId { get; set; }
}

public class CustomerRegistrationUtmOptions
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string? Source { get; set; }
    public string? SourceReg { get; set; }
    public string? Campaign { get; set; }
    public string? Promo { get; set; }
    public string? ClickId { get; set; }
    public string? Webmaster { get; set; }
}

public class DbMarketplaceEmail
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; }
    public string Email { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Keyed by publisher, customer, platform and external id together, so one customer may hold
/// several ids on the same platform.
/// </summary>
public class CustomerExternalId
{
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; }
    public string ExternalPlatformId { get; set; }
    public string ExternalId { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// One row per publisher and customer, mapped to the table customer_statistic.
/// </summary>
public class CustomerStatistic
{
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; }
    public long TotalScansCount { get; set; }
    public float LastWeekAverageDayScansCount { get; set; }
    public long TotalReceiptsCount { get; set; }
    public float LastWeekAverageDayReceiptsCount { get; set; }
    public float RewardablePositionsOfTotalPercent { get; set; }
    /// <summary>jsonb object: currency -> amount.</summary>
    public string? TotalCashback { get; set; }
}
