/*
 * Gives derived feedback managers one shared validation step: a request validator and an optional
 * attachment-collection validator, both passed to the constructor, run one after the other. The
 * first failure ends the call with FluentValidation's ValidationException.
 */
using FluentValidation;

namespace PublisherBackend.CustomerManagement.Feedback.Legacy;

public abstract class BaseCustomerFeedbackManager
{
    private readonly IValidator<FeedbackRequest> _feedbackNotificationValidator;
    private readonly IValidator<ICollection<FeedbackRequestAttachment>> _feedbackNotificationAttachmentsValidator;

    protected BaseCustomerFeedbackManager(IValidator<FeedbackRequest> feedbackNotificationValidator, IValidator<ICollection<FeedbackRequestAttachment>> feedbackNotificationAttachmentsValidator)
    {
        _feedbackNotificationValidator = feedbackNotificationValidator;
        _feedbackNotificationAttachmentsValidator = feedbackNotificationAttachmentsValidator;
    }

    protected async Task ValidateAndThrowIfInvalid(FeedbackRequest feedbackRequest, ICollection<FeedbackRequestAttachment>? attachments)
    {
        await _feedbackNotificationValidator.ValidateAndThrowAsync(feedbackRequest);
        // Attachments are optional: a null collection skips its validator entirely, while an empty
        // collection is still validated.
        if (attachments != null)
        {
            await _feedbackNotificationAttachmentsValidator.ValidateAndThrowAsync(attachments);
        }
    }
}
