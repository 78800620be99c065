/*
 * One track sum from the platform, giving a publisher's customer, a currency, and the summed
 * amount.
 */
namespace PublisherBackend.CustomerManagement.Retrievement;

public class TrackSumItem
{
    public Guid PublisherId { get; set; }

    public string CustomerId { get; set; } = null!;

    public string Currency { get; set; } = null!;

    public long Sum { get; set; }
}
