/*
 * Holds a customer card's number, type and timestamps, which AutoMapper fills from the stored
 * CustomerCard.
 */
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.CustomerCards.Models;

public class CardDto
{
    public string? Number { get; set; }

    public CustomerCardType Type { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }
}
