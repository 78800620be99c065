/*
 * An accrued amount in a currency that expires at a set time, with optional expiration trigger
 * text.
 */
namespace PublisherBackend.CustomerManagement.Retriever;

public class ExpirableAccrual
{
    public DateTime ExpiresAt { get; set; }

    public string? ExpirationTrigger { get; set; }

    public long Amount { get; set; }

    public string Currency { get; set; } = null!;
}
