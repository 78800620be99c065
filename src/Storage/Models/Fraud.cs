using Core.Antifraud;
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.Storage.Models;

public class StoredFraudReportPublisherModel : IDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public FraudIndicatorType Type { get; set; }
    public string Value { get; set; }
    public string? Level { get; set; }
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}

public class CustomerFraudReport : IDeletable
{
    public Guid Id { get; set; }
    public string CustomerId { get; set; }
    /// <summary>Stored as JSON text (not jsonb, which Npgsql would try to query into).</summary>
    public StoredFraudReport FraudReport { get; set; }
    public DateTime? DeletedAt { get; set; }
}

public class StoredFraudReport
{
    public FraudReportEntityType EntityType { get; set; }
    public DateTime ActivatedAt { get; set; }
    public FraudReportMatters Matters { get; set; } = new();
}

/// <summary>Not an IEnumerable, so that EF evaluates <c>Matters.Last()</c> of a query's projection on the client.</summary>
public sealed class FraudReportMatters
{
    public List<StoredFraudReportMatter> Items { get; set; } = [];

    public StoredFraudReportMatter Last() => Items.Last();
}

public class StoredFraudReportMatter
{
    public string Value { get; set; }
}
