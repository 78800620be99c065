/*
 * Configures per-field validation options. Consent is optional unless configuration sets
 * IsRequired to true.
 */
namespace PublisherBackend.CustomerManagement.Feedback.Legacy;

public class FeedbackRequestPropertyOptions
{
    public FieldOptions IsAgreeConsent { get; set; } = new FieldOptions
    {
        IsRequired = false
    };

    public class FieldOptions
    {
        public bool IsRequired { get; set; }
    }
}
