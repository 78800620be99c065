/*
 * Contract for validators that run through one parameterless Validate call returning no result.
 */
namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

public interface INodePropertyValidator
{
    void Validate();
}
