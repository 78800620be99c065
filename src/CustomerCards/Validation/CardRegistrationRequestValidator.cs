/*
 * Accepts a registration request only when CardType is a defined member other than Default. The
 * zero value fails NotEmpty as "missing", and undefined numbers or Default fail as "invalid".
 */
using FluentValidation;
using PublisherBackend.CustomerCardRegistration;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.CustomerCards.Validation;

public class CardRegistrationRequestValidator : AbstractValidator<CardRegistrationRequest>
{
	public CardRegistrationRequestValidator()
	{
		RuleFor(x => x.CardType).NotEmpty().WithMessage("missing")
			.Must(x => Enum.IsDefined(typeof(CustomerCardType), x) && x != CustomerCardType.Default)
			.WithMessage("invalid");
	}
}
