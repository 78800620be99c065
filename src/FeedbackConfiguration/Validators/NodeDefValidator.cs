/*
 * Sends a node's def to the def validator for the node's type and runs it. Failures come out as
 * thrown validation exceptions rather than a returned result.
 */
using FluentValidation.Results;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.Extensions;
using PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators.DefValidators;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

/// <summary>Checks a node's def for its type; types without def rules are left as they are.</summary>
public static class NodeDefValidator
{
    /// <summary>
    /// Unknown is refused before any def is looked at, because the throw expression runs inside the
    /// switch.
    /// </summary>
    public static void Validate(CustomerFeedbackNodeType type, JObject def)
    {
        // Each listed type gets a new validator bound to this def. A value not listed, including a
        // number that names no member, maps to null.
        INodePropertyValidator? validator = type switch
        {
            CustomerFeedbackNodeType.Unknown => throw new ValidationFailure("type", "invalid").ToException(),
            CustomerFeedbackNodeType.Section => new SectionNodeValidator(def),
            CustomerFeedbackNodeType.TextBlock => new TextBlockNodeValidator(def),
            CustomerFeedbackNodeType.PhoneInput => new PhoneInputNodeValidator(def),
            CustomerFeedbackNodeType.EmailInput => new EmailInputNodeValidator(def),
            CustomerFeedbackNodeType.SelectOneOfInput => new SelectOneOfInputNodeValidator(def),
            CustomerFeedbackNodeType.SinglelineTextInput => new SinglelineTextInputNodeValidator(def),
            CustomerFeedbackNodeType.MultilineTextInput => new MultilineTextInputNodeValidator(def),
            CustomerFeedbackNodeType.SelectReceiptWithPositionsInput => new SelectReceiptWithPositionsInputNodeValidator(def),
            CustomerFeedbackNodeType.FilesInput => new FilesInputNodeValidator(def),
            CustomerFeedbackNodeType.SubmitFeedbackButton => new SubmitFeedbackButtonNodeValidator(def),
            CustomerFeedbackNodeType.NextStep => new NextStepNodeValidator(def),
            CustomerFeedbackNodeType.SelectReceiptToInput => new SelectReceiptToInputNodeValidator(def),
            _ => null
        };
        // With no validator this call does nothing, so the def passes unchecked. A failing def
        // throws out of here.
        validator?.Validate();
    }
}
