/*
 * Customer profile fields with a FluentValidation validator that requires the customer id and
 * checks the optional contact fields only when they are given.
 */
using FluentValidation;
using Newtonsoft.Json.Linq;

namespace PublisherBackend.CustomerManagement.Customers;

public sealed class CustomerModel
{
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; }
    public string? Email { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? PhoneCode { get; set; }
    public string? PhoneNumber { get; set; }
    public JObject? AdditionalInformation { get; set; }
    public string? MarketplaceEmail { get; set; }
}

public sealed class CustomerModelValidator : AbstractValidator<CustomerModel>
{
    public CustomerModelValidator()
    {
        // NotEmpty on a string rejects null, empty and whitespace-only ids.
        RuleFor(x => x.CustomerId).NotEmpty().WithMessage("missing");
        // A null or empty email skips the format check.
        RuleFor(x => x.Email).EmailAddress().WithMessage("invalid").When(x => !string.IsNullOrEmpty(x.Email));
        RuleFor(x => x.MarketplaceEmail).EmailAddress().WithMessage("invalid")
            .When(x => !string.IsNullOrEmpty(x.MarketplaceEmail));
        // Code and number are checked only as a pair, and if either is blank neither is checked.
        // Example: code "7" with number "900-123-45-67" passes, while code "+7" fails the
        // one-to-four-digit pattern.
        RuleFor(x => x.PhoneCode).Matches(@"^\d{1,4}$").WithMessage("invalid")
            .When(x => !string.IsNullOrWhiteSpace(x.PhoneCode) && !string.IsNullOrWhiteSpace(x.PhoneNumber));
        RuleFor(x => x.PhoneNumber).Matches(@"^[\d-]{4,20}$").WithMessage("invalid")
            .When(x => !string.IsNullOrWhiteSpace(x.PhoneCode) && !string.IsNullOrWhiteSpace(x.PhoneNumber));
    }
}
