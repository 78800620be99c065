/*
 * Validates a multiline text input definition with exactly the single-line text checks on title,
 * isRequired and maxLength, by wrapping a SinglelineTextInputNodeValidator over the same JObject.
 */
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators.DefValidators;

public sealed class MultilineTextInputNodeValidator : INodePropertyValidator
{
    private readonly INodePropertyValidator _singlelineTextInputNodeDefValidator;

    public MultilineTextInputNodeValidator(JObject def)
    {
        _singlelineTextInputNodeDefValidator = new SinglelineTextInputNodeValidator(def);
    }

    public void Validate()
    {
        _singlelineTextInputNodeDefValidator.Validate();
    }
}
