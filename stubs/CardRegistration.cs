// Stands in for PublisherBackend.CustomerCardRegistration (card registration module and its providers) and for the
// card-type enum, which lives here because the provider contract needs it and stubs/ cannot reference the module.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Core.Exceptions;
using PublisherBackend.CustomerCardRegistration.Models.Enums;
using PublisherBackend.Storage.Models;
using Stubs;

namespace PublisherBackend.Storage.Models
{
    public enum CustomerCardType
    {
        Unspecified = 0,
        Default = Unspecified,
        P24, Mono, Test, DebugTest, UaAdngroup, Nadra, ApotekaOkay, UaTandem,
        DebugMaster, UaEpicentr, UaMoyo, UaAuchan, UaPrivatMarket, UaSilpo,
    }
}

namespace PublisherBackend.CustomerCardRegistration.Models.Enums
{
    public enum CardRegistrationStep
    {
        Register,
        Confirm
    }
}

namespace PublisherBackend.CustomerCardRegistration
{
    public enum RegistrationStatus
    {
        OK
    }

    public class CardRegistrationRequest
    {
        public string CustomerId { get; set; }
        public CustomerCardType CardType { get; set; }
    }

    public class CardConfirmationRequest
    {
        public string CustomerId { get; set; }
        public CustomerCardType CardType { get; set; }
    }

    public sealed record CardRegistrationResponse(RegistrationStatus Status, string CardNumber);

    public interface ICardRegistrationProvider
    {
        CustomerCardType CardType { get; }
        Task<CardRegistrationResponse> RegisterAsync(CardRegistrationRequest request, Guid publisherId);
        Task<CardRegistrationResponse> ConfirmRegisterAsync(CardConfirmationRequest request, Guid publisherId);
    }

    // The one provider here, for Test cards: issues a new 13-digit number and confirms the number it issued.
    public sealed class TestCardRegistrationProvider(StubRecords records) : ICardRegistrationProvider
    {
        private readonly ConcurrentDictionary<(Guid, string), string> _issued = new();

        public CustomerCardType CardType => CustomerCardType.Test;

        public Task<CardRegistrationResponse> RegisterAsync(CardRegistrationRequest request, Guid publisherId)
        {
            var number = string.Concat(Enumerable.Range(0, 13).Select(_ => RandomNumberGenerator.GetInt32(10)));
            _issued[(publisherId, request.CustomerId)] = number;
            records.Add("card", nameof(CardRegistrationStep.Register), request);
            return Task.FromResult(new CardRegistrationResponse(RegistrationStatus.OK, number));
        }

        public Task<CardRegistrationResponse> ConfirmRegisterAsync(CardConfirmationRequest request, Guid publisherId)
        {
            records.Add("card", nameof(CardRegistrationStep.Confirm), request);
            return _issued.TryGetValue((publisherId, request.CustomerId), out var number)
                ? Task.FromResult(new CardRegistrationResponse(RegistrationStatus.OK, number))
                : throw new NotFoundException("No card was issued to this customer.");
        }
    }
}
