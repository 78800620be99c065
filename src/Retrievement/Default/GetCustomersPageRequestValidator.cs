/*
 * Rejects a page request sorted by total cashback when its cashback currency is null, empty or
 * whitespace. Requests with other sort choices pass without rules.
 */
using FluentValidation;

namespace PublisherBackend.CustomerManagement.Retrievement.Default;

public class GetCustomersPageRequestValidator : AbstractValidator<GetCustomersPageRequest>
{
    public GetCustomersPageRequestValidator()
    {
        When(o => o.SortBy == CustomerSortOptions.TotalCashback, () =>
        {
            RuleFor(o => o.TotalCashbackCurrency).NotEmpty().WithMessage("missing");
        });
    }
}
