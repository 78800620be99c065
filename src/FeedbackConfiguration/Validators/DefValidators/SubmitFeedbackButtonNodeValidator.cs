using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators.DefValidators;

/// <summary>
/// Accepts any submit-button definition: the constructor ignores def and Validate does nothing, so
/// every submit-button definition passes.
/// </summary>
public sealed class SubmitFeedbackButtonNodeValidator : INodePropertyValidator
{
    public SubmitFeedbackButtonNodeValidator(JObject def)
    {
    }

    public void Validate()
    {
    }
}
