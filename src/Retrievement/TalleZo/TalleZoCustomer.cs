/*
 * A customer record with its creation time, an optional last scan time, and balance amounts keyed
 * by string.
 */
namespace PublisherBackend.CustomerManagement.Retrievement.TalleZo;

public class TalleZoCustomer
{
    public string Id { get; set; } = null!;
    
    public DateTime CreatedAt { get; set; }

    public DateTime? LastScannedAt { get; set; }

    public Dictionary<string, long> Balance { get; set; } = null!;
}
