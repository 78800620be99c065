/*
 * Read model of a marketplace email with its creation time, mapped from the stored row.
 */
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Retrievement.Default.Models;

public sealed record MarketplaceEmailDto(string Email, DateTime CreatedAt)
{
    public static MarketplaceEmailDto Map(DbMarketplaceEmail email) => new(email.Email, email.CreatedAt);
}
