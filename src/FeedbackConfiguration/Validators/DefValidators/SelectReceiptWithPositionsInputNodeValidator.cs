/*
 * Validates a receipt-with-positions select definition with only the shared InputNodeValidator
 * checks on title and isRequired; it adds no keys of its own.
 */
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators.DefValidators;

public sealed class SelectReceiptWithPositionsInputNodeValidator : INodePropertyValidator
{
    private readonly INodePropertyValidator _inputNodeValidator;

    public SelectReceiptWithPositionsInputNodeValidator(JObject def)
    {
        _inputNodeValidator = new InputNodeValidator(def);
    }

    public void Validate()
    {
        _inputNodeValidator.Validate();
    }
}
