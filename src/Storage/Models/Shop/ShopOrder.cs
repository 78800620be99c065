/*
 * Soft-deletable shop order, with a price in one currency. Each status enum has only Canceled, so
 * a null status means no status is recorded.
 */
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.Storage.Models.Shop;

public class ShopOrder : IDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; }
    public string Currency { get; set; }
    public long Price { get; set; }
    public ShopOrderCheckStatus? CheckStatus { get; set; }
    public ShopOrderCommitmentStatus? CommitmentStatus { get; set; }
    public DateTime? DeletedAt { get; set; }
}

public enum ShopOrderCheckStatus
{
    Canceled
}

public enum ShopOrderCommitmentStatus
{
    Canceled
}
