/*
 * Validates an email input definition with exactly the single-line text checks on title,
 * isRequired and maxLength, by passing the same JObject to SinglelineTextInputNodeValidator.
 */
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators.DefValidators;

public sealed class EmailInputNodeValidator : INodePropertyValidator
{
    private readonly INodePropertyValidator _singlelineTextInputNodeDefValidator;

    public EmailInputNodeValidator(JObject def)
    {
        _singlelineTextInputNodeDefValidator = new SinglelineTextInputNodeValidator(def);
    }

    public void Validate()
    {
        _singlelineTextInputNodeDefValidator.Validate();
    }
}
