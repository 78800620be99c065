/*
 * Validates a collection of attachments by applying the single-attachment rules to each element,
 * so an empty collection passes.
 */
using System.Collections.Generic;
using FluentValidation;

namespace PublisherBackend.CustomerManagement.Feedback.Legacy;

public class FeedbackRequestAttachmentsValidator : AbstractValidator<ICollection<FeedbackRequestAttachment>>
{
    public FeedbackRequestAttachmentsValidator()
    {
        RuleForEach(x => x)
            .SetValidator(new FeedbackRequestAttachmentValidator());
    }
}
