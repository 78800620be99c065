/*
 * Validates a card-store request: the customer id, card type and card number must be present, and
 * the type must be a defined value other than Unspecified. Types listed in one of four length
 * groups also need a number of exactly that many digits. Types outside every group only need a
 * non-empty number.
 */
using FluentValidation;
using PublisherBackend.CustomerManagement.CustomerCards.Models;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.CustomerCards.Validation;

public class StoreCardRequestValidator : AbstractValidator<StoreCardRequest>
{
    /// <summary>
    /// Each array names the card types whose numbers must be exactly that many digits long. Moving
    /// a type between arrays changes its required length, and leaving a type out of all four skips
    /// the length and digit checks for it.
    /// </summary>
    private static readonly CustomerCardType[] Digit12 =
    [
        CustomerCardType.P24,
        CustomerCardType.Mono,
    ];

    private static readonly CustomerCardType[] Digit13 =
    [
        CustomerCardType.Test,
        CustomerCardType.DebugTest,
        CustomerCardType.UaAdngroup,
        CustomerCardType.Nadra,
        CustomerCardType.ApotekaOkay,
        CustomerCardType.UaTandem,
    ];

    private static readonly CustomerCardType[] Digit16 =
    [
        CustomerCardType.DebugMaster,
        CustomerCardType.UaEpicentr,
        CustomerCardType.UaMoyo,
        CustomerCardType.UaAuchan,
        CustomerCardType.UaPrivatMarket
    ];

    private static readonly CustomerCardType[] Digit22 =
    [
        CustomerCardType.UaSilpo,
    ];

    public StoreCardRequestValidator()
    {
        RuleFor(x => x.CustomerId)
            .NotEmpty()
            .WithMessage("missing");

        // NotEmpty rejects the enum's default value with "missing". IsInEnum rejects numeric
        // values that are not defined and uses the library's default message. Must rejects
        // Unspecified with "notSupported".
        RuleFor(x => x.CardType)
            .NotEmpty()
            .WithMessage("missing")
            .IsInEnum()
            .Must(x => x is not CustomerCardType.Unspecified)
            .WithMessage("notSupported");

        RuleFor(x => x.CardNumber)
            .NotEmpty()
            .WithMessage("missing");

        When(x => Digit12.Contains(x.CardType), () =>
        {
            // Both checks report "invalid". For example, "12345678901a" passes Length(12) but
            // fails the digit check. Because Must also rejects null or empty, a missing number
            // gets both "missing" and "invalid".
            RuleFor(x => x.CardNumber)
                .Length(12)
                .WithMessage("invalid")
                .Must(x => !string.IsNullOrEmpty(x) && x.All(char.IsDigit))
                .WithMessage("invalid");
        });

        When(x => Digit13.Contains(x.CardType), () =>
        {
            RuleFor(x => x.CardNumber)
                .Length(13)
                .WithMessage("invalid")
                .Must(x => !string.IsNullOrEmpty(x) && x.All(char.IsDigit))
                .WithMessage("invalid");
        });

        When(x => Digit16.Contains(x.CardType), () =>
        {
            RuleFor(x => x.CardNumber)
                .Length(16)
                .WithMessage("invalid")
                .Must(x => !string.IsNullOrEmpty(x) && x.All(char.IsDigit))
                .WithMessage("invalid");
        });

        When(x => Digit22.Contains(x.CardType), () =>
        {
            RuleFor(x => x.CardNumber)
                .Length(22)
                .WithMessage("invalid")
                .Must(x => !string.IsNullOrEmpty(x) && x.All(char.IsDigit))
                .WithMessage("invalid");
        });
    }
}
