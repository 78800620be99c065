/*
 * Checks only nodes of type Input. Each value must be a string no longer than the node
 * definition's maxLength and must match an email pattern. Otherwise one failure with message
 * "invalid" is reported under the property name "email".
 */
using System.Text.RegularExpressions;
using FluentValidation;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Feedback.GetSubmissionValidationResults.Validators;

public sealed class EmailInputValidator : AbstractValidator<FeedbackNodeWithValues>
{
    private static readonly Regex EmailValidationRegex = new(
        @"^[\w-\.]+@([\w-]+\.)+[\w-]{2,4}$",
        RegexOptions.Compiled);
    public EmailInputValidator()
    {
        When(
            x => x.Node.Type == CustomerFeedbackNodeType.Input,
            () =>
            {
                RuleFor(x => x.Values)
                    .Must((node, values) =>
                    {
                        // A missing or null maxLength falls back to 100, so a 101-character value
                        // fails while a matching 100-character address passes.
                        var maxLength = node.Node.Def.Value<int?>("maxLength") ?? 100;

                        foreach (var value in values)
                        {
                            var valueStr = (string)value;

                            if (!(valueStr.Length <= maxLength
                                  & EmailValidationRegex.IsMatch(valueStr)))
                            {
                                // Stops at the first bad value, so later values are not checked.
                                return false;
                            }
                        }

                        return true;
                    })
                    .WithMessage("invalid")
                    .OverridePropertyName("email");
            });
            
            
    }
}
