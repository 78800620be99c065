/*
 * Models for customer sources, described by UTM values and a click id, with an optional
 * start/finish window, a welcome bonus, and expiry settings for accruals. A CustomerSourceOption
 * holds CustomerSourceOptionCampaign rows, and each of those points at a Campaign. All three are
 * soft-deletable through DeletedAt.
 */
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.Storage.Models;

public class CustomerSourceOption : IDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string? UtmSource { get; set; }
    public string? UtmSourceReg { get; set; }
    public string? UtmCampaign { get; set; }
    public string? UtmPromo { get; set; }
    public string? ClickId { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public long WelcomeBonusAmount { get; set; }
    public string? WelcomeBonusCurrency { get; set; }
    public string? WelcomeBonusComment { get; set; }
    public string? AccrualExpirationTrigger { get; set; }
    /// <summary>
    /// A nullable TimeSpan, which Npgsql stores as a Postgres interval.
    /// </summary>
    public TimeSpan? AccrualExpirationTimespan { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new option can take campaigns without a null check.
    /// </summary>
    public ICollection<CustomerSourceOptionCampaign> CustomerSourceOptionCampaigns { get; set; } = new List<CustomerSourceOptionCampaign>();
    public DateTime? DeletedAt { get; set; }
}

public class CustomerSourceOptionCampaign : IDeletable
{
    public Guid Id { get; set; }
    public Guid CustomerSourceOptionId { get; set; }
    public Guid CampaignId { get; set; }
    public Campaign Campaign { get; set; }
    /// <summary>
    /// IsDenied and PermissionStartedAt qualify only this one pairing of option and campaign.
    /// </summary>
    public bool IsDenied { get; set; }
    public DateTime? PermissionStartedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}

public class Campaign : IDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string Code { get; set; }
    public string? ProductsTitle { get; set; }
    public bool? IsAvailableForAll { get; set; }
    public DateTime? DeletedAt { get; set; }
}
