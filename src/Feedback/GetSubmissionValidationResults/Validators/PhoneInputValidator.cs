/*
 * Fails a phone node when any of its values, read as strings, does not match the phone pattern;
 * other node types are not checked.
 */
using System.Text.RegularExpressions;
using FluentValidation;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Feedback.GetSubmissionValidationResults.Validators;

public sealed class PhoneInputValidator : AbstractValidator<FeedbackNodeWithValues>
{
    /// <summary>
    /// Anchored at both ends: an optional 8 or +7 prefix, then an optional three-digit group in
    /// optional parentheses, then 7 to 10 digits, hyphens or spaces.
    /// </summary>
    private static readonly Regex PhoneValidationRegex = new(
        pattern: @"^((8|\+7)[\- ]?)?(\(?\d{3}\)?[\- ]?)?[\d\- ]{7,10}$",
        options: RegexOptions.Compiled);

    public PhoneInputValidator()
    {
        When(x => x.Node.Type == CustomerFeedbackNodeType.Phone, () =>
        {
            RuleFor(x => x.Values)
                .Must((_, values) =>
                {
                    return values.Cast<string>()
                                 .All(x => PhoneValidationRegex.IsMatch(x));
                })
                .WithName("phone")
                .WithMessage("invalid");
        });
    }
}
