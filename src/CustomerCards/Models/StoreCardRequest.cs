/*
 * Holds input for storing a customer's card under a publisher. StoreCardRequestValidator checks
 * its customer id, card type and card number.
 */
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.CustomerCards.Models;

public class StoreCardRequest
{
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; }
    public string CardNumber { get; set; }
    public CustomerCardType CardType { get; set; }
    public bool SkipPushingToPlatform { get; set; }
}
