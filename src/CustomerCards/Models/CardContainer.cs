/*
 * Pairs a card registration status with the card itself, which may be absent.
 */
using PublisherBackend.CustomerCardRegistration;

namespace PublisherBackend.CustomerManagement.CustomerCards.Models;

public class CardContainer
{
    public RegistrationStatus Status { get; set; }
    public CardDto? Card { get; set; }
}
