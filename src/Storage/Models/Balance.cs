/*
 * EF Core entities for the customer money side: per-currency balances, accruals, payrolls with
 * check and commitment stages, and receipt scans. All amounts are longs. Every entity here except
 * DbPayroll implements IDeletable and carries a nullable DeletedAt. The DbContext gives
 * CustomerBalance its composite key of publisher, customer and currency, and links balances to a
 * registration through the customer and publisher pair.
 */
using Core.Storage.EntityFrameworkCore;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.Storage.Models;

/// <summary>
/// At most one row per publisher, customer and currency; Storno is kept as its own long beside
/// Value.
/// </summary>
public class CustomerBalance : IDeletable
{
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; }
    public string Currency { get; set; }
    public long Value { get; set; }
    public long Storno { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}

public class DbAccrual : IDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; }
    public string Currency { get; set; }
    public long Amount { get; set; }
    public string? Comment { get; set; }
    /// <summary>
    /// Both nullable, so an accrual may carry no expiry time and no trigger.
    /// </summary>
    public DateTime? ExpiredAt { get; set; }
    public string? ExpirationTrigger { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}

/// <summary>
/// Each stage pairs a nullable time with a nullable status, and a null pair means nothing is
/// recorded for that stage yet. ExecutedAt stands alone, with no status.
/// </summary>
public class DbPayroll
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; }
    public string Currency { get; set; }
    public long Amount { get; set; }
    public long Commission { get; set; }
    public string? Destination { get; set; }
    public PayrollGateway? Gateway { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CheckedAt { get; set; }
    public PayrollCheckStatus? CheckStatus { get; set; }
    public DateTime? ExecutedAt { get; set; }
    public DateTime? CommittedAt { get; set; }
    public PayrollCommitmentStatus? CommitmentStatus { get; set; }
}

public enum PayrollCheckStatus
{
    Approved,
    Disapproved
}

public enum PayrollCommitmentStatus
{
    Committed,
    Rejected
}

/// <summary>A customer's receipt scan (read as Scans, QrScans and CustomerScans).</summary>
public class Scan : IDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; }
    public Guid? DocumentId { get; set; }
    public DateTime ExpectedDocumentDate { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
