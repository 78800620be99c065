/*
 * Fails a single-choice node when any submitted value, once trimmed, is not among the
 * selectOptions listed in the node's definition; other node types are not checked.
 */
using System.Collections.Immutable;
using FluentValidation;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Feedback.GetSubmissionValidationResults.Validators;

public sealed class SelectOneOfInputValidator : AbstractValidator<FeedbackNodeWithValues>
{
    public SelectOneOfInputValidator()
    {
        When(x => x.Node.Type == CustomerFeedbackNodeType.SelectOneOf, () =>
        {
            RuleFor(x => x.Values)
                .Must((node, values) =>
                {
                    // Missing selectOptions gives an empty list, which rejects every value but
                    // lets an empty submission pass.
                    var allowedOptions = node.Node.Def.Value<JArray?>(key: "selectOptions")
                                             ?.Select(x => x.Value<string>()!)
                                             .ToImmutableArray()
                                         ?? ImmutableArray<string>.Empty;

                    // Matching is exact after trimming, so " Yes " matches Yes but yes does not.
                    return values.Cast<string>()
                                 .Select(x => x.Trim())
                                 .All(x => allowedOptions.Contains(x));
                })
                .WithName("selectOneOf")
                .WithMessage("invalid");
        });
    }
}
