/*
 * Validates a text block definition with one check: its content key is paired with
 * JTokenType.String.
 */
using Newtonsoft.Json.Linq;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators.DefValidators;

public sealed class TextBlockNodeValidator : INodePropertyValidator
{
    private readonly INodePropertyValidator _contentValidator;

    public TextBlockNodeValidator(JObject def)
    {
        _contentValidator = new JObjectValidator(def, "content", JTokenType.String);
    }

    public void Validate()
    {
        _contentValidator.Validate();
    }
}
