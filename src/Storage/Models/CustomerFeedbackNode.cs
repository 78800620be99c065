/*
 * Stored feedback form tree, plus legacy feedback rows. CustomerFeedbackNode refers to itself
 * through ParentId. The DbContext makes deleting a parent cascade to its Children, and converts
 * SortOrder to long. Def and DestinationDef are JObjects, which the DbContext's convention stores
 * as jsonb.
 */
using Newtonsoft.Json.Linq;

namespace PublisherBackend.Storage.Models;

public class CustomerFeedbackNode
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    /// <summary>
    /// A null ParentId marks a root node of the tree.
    /// </summary>
    public Guid? ParentId { get; set; }
    public CustomerFeedbackNode? Parent { get; set; }
    public ICollection<CustomerFeedbackNode>? Children { get; set; }
    public CustomerFeedbackNodeType Type { get; set; }
    public JObject Def { get; set; }
    /// <summary>
    /// Converted to long by the DbContext, so every uint value fits.
    /// </summary>
    public uint SortOrder { get; set; }
    public CustomerFeedbackNodeDestinationType DestinationType { get; set; }
    public JObject? DestinationDef { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>A legacy feedback sent to Omnidesk.</summary>
public class CustomerFeedback
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string Email { get; set; }
    public string? Phone { get; set; }
    public string? Name { get; set; }
    public string Message { get; set; }
    public Guid? ReceiptId { get; set; }
    /// <summary>
    /// An int array, which Npgsql stores as a Postgres integer array column.
    /// </summary>
    public int[]? ReceiptPositions { get; set; }
    public string? ReceiptItemCampaigns { get; set; }
    public string[]? ReceiptCampaignCodes { get; set; }
    public string? FeedbackLabel { get; set; }
    public string? BrandName { get; set; }
    public DateTime CreatedAt { get; set; }
}
