/*
 * Extends the shared InputNodeValidator checks with maxLength as an integer, passing true as the
 * fourth argument. The email, phone and multiline text validators reuse exactly these checks.
 */
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators.DefValidators;

public sealed class SinglelineTextInputNodeValidator : INodePropertyValidator
{
    private readonly INodePropertyValidator _inputNodeDefValidator;
    private readonly INodePropertyValidator _maxLengthValidator;

    public SinglelineTextInputNodeValidator(JObject def)
    {
        _inputNodeDefValidator = new InputNodeValidator(def);
        _maxLengthValidator = new JObjectValidator(def, "maxLength", JTokenType.Integer, true);
    }

    public void Validate()
    {
        _inputNodeDefValidator.Validate();
        _maxLengthValidator.Validate();
    }
}
