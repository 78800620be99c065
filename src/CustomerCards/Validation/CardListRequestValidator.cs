/*
 * Validates card list requests: CustomerId must be present, or the error is reported as "missing".
 * An empty string still passes NotNull.
 */
using FluentValidation;
using PublisherBackend.CustomerManagement.CustomerCards.Models;

namespace PublisherBackend.CustomerManagement.CustomerCards.Validation;

public class CardListRequestValidator : AbstractValidator<CardListRequest>
{
	public CardListRequestValidator()
	{
		RuleFor(x => x.CustomerId)
			.NotNull()
			.WithMessage("missing");
	}
}
