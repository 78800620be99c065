/*
 * Fails a single-line text node when any of its values, read as strings, is longer than the
 * definition's maxLength; other node types are not checked.
 */
using FluentValidation;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Feedback.GetSubmissionValidationResults.Validators;

public sealed class SinglelineTextInputValidator : AbstractValidator<FeedbackNodeWithValues>
{
    public SinglelineTextInputValidator()
    {
        When(x => x.Node.Type == CustomerFeedbackNodeType.SinglelineTextInput, () =>
        {
            RuleFor(x => x.Values)
                .Must((node, values) =>
                {
                    // Without maxLength the limit is 100, so a 101-character value fails.
                    var maxLength = node.Node.Def.Value<int?>(key: "maxLength") ?? 100;
                    return values.Cast<string>().All(x => x.Length <= maxLength);
                })
                .WithName("singlelineTextInput")
                .WithMessage("invalid");
        });
    }
}
