/*
 * Accepts any next-step definition: the constructor ignores def and Validate does nothing, so
 * every input passes.
 */
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators.DefValidators;

public sealed class NextStepNodeValidator : INodePropertyValidator
{
    public NextStepNodeValidator(JObject def)
    {
    }

    public void Validate()
    {
    }
}
