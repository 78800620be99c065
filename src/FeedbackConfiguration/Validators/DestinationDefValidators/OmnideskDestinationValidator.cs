/*
 * Validates an Omnidesk destination: labels must be an array of integers, and groupId must be an
 * integer. The labels check runs first.
 */
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators.DestinationDefValidators;

public sealed class OmnideskDestinationValidator : INodePropertyValidator
{
    private readonly INodePropertyValidator _labelsValidator;
    private readonly INodePropertyValidator _groupIdValidator;

    public OmnideskDestinationValidator(JObject destinationDef)
    {
        // Unlike the email destination's emails array, labels passes true as the second
        // JObjectArrayValidator argument.
        _labelsValidator = new JObjectArrayValidator(new JObjectValidator(destinationDef, "labels", JTokenType.Array), true, JTokenType.Integer);
        _groupIdValidator = new JObjectValidator(destinationDef, "groupId", JTokenType.Integer);
    }

    public void Validate()
    {
        _labelsValidator.Validate();
        _groupIdValidator.Validate();
    }
}
