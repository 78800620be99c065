/*
 * Checks a single attachment. Its bytes must be present and at most 7 MiB (7,340,032 bytes), and
 * its MIME type must be one of the listed image types.
 */
using System.Linq;
using FluentValidation;

namespace PublisherBackend.CustomerManagement.Feedback.Legacy;

public class FeedbackRequestAttachmentValidator : AbstractValidator<FeedbackRequestAttachment>
{
    private const int MaxFileSize = 7 * 1024 * 1024;

    private static readonly string[] AllowedMimeTypes =
        {
            "image/png",
            "image/jpeg",
            "image/png",
            "image/gif"
        };

    public FeedbackRequestAttachmentValidator()
    {
        RuleFor(o => o.Data)
            .Cascade(CascadeMode.Stop)
            .NotNull()
            .Must(o => o.Length <= MaxFileSize)
            .WithName(o => o.Name)
            .WithMessage("fileTooLarge");
        RuleFor(o => o.MimeType)
            .NotNull()
            .Must(o => AllowedMimeTypes.Contains(o))
            .WithName(o => o.Name)
            .WithMessage("invalidMimeType");
    }
}
