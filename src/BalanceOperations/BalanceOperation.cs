/*
 * Holds one balance entry of a publisher as plain data: its type, a whole-number amount and
 * optional commission, an optional expiry with its trigger, campaign, scan or document references,
 * and optional payroll destination, status and gateway.
 */
using PublisherBackend.Model.Enums;

namespace PublisherBackend.CustomerManagement.BalanceOperations;

public class BalanceOperation
{
    public BalanceOperationType Type { get; set; }
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ExpiredAt { get; set; }
    public string? ExpirationTrigger { get; set; }
    public string? Comment { get; set; }
    public CampaignReference? CampaignReference { get; set; }
    public Reference? ScanReference { get; set; }
    public Reference? DocumentReference { get; set; }
    public string? PayrollDestination { get; set; }
    public string? Currency { get; set; }
    /// <summary>
    /// Amount is a long, and this class neither rounds nor validates it.
    /// </summary>
    public long Amount { get; set; }
    public long? Commission { get; set; }
    public BalanceOperationStatus? PayrollStatus { get; set; }
    public PayrollGateway? PayrollGateway { get; set; }
}
