/*
 * Card operations for a publisher's customers: listing cards as a page or as a full collection,
 * and storing a card. Registration is split into a RegisterCustomerCard call that returns a
 * CardContainer and a ConfirmRegisterCustomerCard call that returns the resulting card.
 */
using Core.Contracts;
using PublisherBackend.CustomerCardRegistration;
using PublisherBackend.CustomerManagement.CustomerCards.Models;

namespace PublisherBackend.CustomerManagement.CustomerCards;

public interface ICustomerCardManager
{
    Task<IPageableReadOnlyCollection<CardDto>> FetchCustomerCardPageable(CardListRequest request, Guid publisherId, CancellationToken ct = default);
    Task<IReadOnlyCollection<CardDto>> FetchCustomerCards(string customerId, Guid publisherId, CancellationToken ct = default);
    Task<CardDto> StoreCustomerCard(StoreCardRequest request, Guid publisherId, CancellationToken ct = default);
    Task<CardContainer> RegisterCustomerCard(CardRegistrationRequest request, Guid publisherId);
    Task<CardDto> ConfirmRegisterCustomerCard(CardConfirmationRequest request, Guid publisherId);
}
