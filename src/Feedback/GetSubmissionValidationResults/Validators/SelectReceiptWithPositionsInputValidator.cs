/*
 * Fails a receipt-selection node when any of its values, read as strings, cannot be deserialized
 * into ReceiptIdWithPositions by Json.NET; other node types are not checked.
 */
using FluentValidation;
using Newtonsoft.Json;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Feedback.GetSubmissionValidationResults.Validators;

public sealed class SelectReceiptWithPositionsInputValidator : AbstractValidator<FeedbackNodeWithValues>
{
    public SelectReceiptWithPositionsInputValidator()
    {
        When(x => x.Node.Type == CustomerFeedbackNodeType.SelectReceiptWithPositions, () =>
        {
            RuleFor(x => x.Values)
                .Must((_, values) =>
                {
                    foreach (var v in values.Cast<string>())
                    {
                        try
                        {
                            // The result is discarded and only whether parsing throws matters, so
                            // any text Json.NET accepts passes, including the literal null.
                            JsonConvert.DeserializeObject<ReceiptIdWithPositions>(v);
                        }
                        catch (Exception)
                        {
                            return false;
                        }
                    }

                    return true;
                })
                .WithName("selectReceiptWithPositions")
                .WithMessage("invalid");
        });
    }
}
