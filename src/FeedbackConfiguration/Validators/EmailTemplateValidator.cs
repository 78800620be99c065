/*
 * Checks one email string against a simple pattern and reports a failure under the name emails.
 */
using FluentValidation;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

public sealed class EmailTemplateValidator : AbstractValidator<string>
{
    public EmailTemplateValidator()
    {
        RuleFor(x => x)
            .Matches(@"^[\w-\.]+@([\w-]+\.)+[\w-]{2,4}$")
            .OverridePropertyName("emails")
            .WithMessage("invalid");
    }
}
