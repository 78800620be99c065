/*
 * Customer listing entry assembled by the page query. It joins registration fields with last scan
 * time, per-currency balances, statistics, active cards, fraud reports, marketplace emails and tag
 * names.
 */
using PublisherBackend.CustomerManagement.CustomerCards.Models;
using PublisherBackend.CustomerManagement.Retrievement.Default.Models;
using Core.Contracts;

namespace PublisherBackend.CustomerManagement.Retrievement.Default;

public class Customer
{
    public string Id { get; set; }
    public Guid PublisherId { get; set; }
    public string Email { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Null when the customer has no non-deleted scans for the publisher.
    /// </summary>
    public DateTime? LastScannedAt { get; set; }
    /// <summary>
    /// Keyed by currency, and empty rather than null when no balance rows exist.
    /// </summary>
    public Dictionary<string, long> Balance { get; set; }
    public long TotalScansCount { get; set; }
    public float LastWeekAverageDayScansCount { get; set; }
    public long TotalReceiptsCount { get; set; }
    public float LastWeekAverageDayReceiptsCount { get; set; }
    public float RewardablePositionsOfTotalPercent { get; set; }
    /// <summary>
    /// Stays null when no statistics row exists or its stored JSON text is blank.
    /// </summary>
    public Dictionary<string, long> TotalCashback { get; set; }
    public IReadOnlyCollection<CardDto> Cards { get; set; }
    public FraudReportDto[] FraudReports { get; set; }
    public MarketplaceEmailDto[] MarketplaceEmails { get; set; }
    public List<IdName> Tags { get; set; }
}
