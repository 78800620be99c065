/*
 * Tag entities: a publisher's named tag, its assignments to customers, and its links to campaigns.
 * Tag keeps created and updated audit fields. CustomerTag keeps DeletedAt and DeletedBy beside
 * CreatedBy, so a removed assignment can still record who removed it.
 */
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.Storage.Models.Tag;

public class Tag : IDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    public ICollection<CustomerTag> CustomerTags { get; set; }
    public ICollection<CampaignCustomerTag> CampaignCustomerTags { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string CreatedBy { get; set; }
    public string UpdatedBy { get; set; }
    public DateTime? DeletedAt { get; set; }
}

public class CustomerTag : IDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; }
    public Guid TagId { get; set; }
    /// <summary>
    /// Navigation to the assigned tag, linked through TagId by EF convention.
    /// </summary>
    public Tag Tag { get; set; }
    /// <summary>Type and level of a titled tag (see TagTitle).</summary>
    public string? Type { get; set; }
    public int? Level { get; set; }
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; }
    public DateTime? DeletedAt { get; set; }
    public string? DeletedBy { get; set; }
}

/// <summary>A tag's link to a campaign.</summary>
public class CampaignCustomerTag : IDeletable
{
    public Guid Id { get; set; }
    public Guid TagId { get; set; }
    public Guid CampaignId { get; set; }
    public DateTime? DeletedAt { get; set; }
}
