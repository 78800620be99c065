/*
 * A node validator that also exposes the JSON object and the property name it checks.
 */
using Newtonsoft.Json.Linq;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

public interface IJObjectValidator : INodePropertyValidator
{
    JObject JObject { get; }
    string Property { get; }
}
