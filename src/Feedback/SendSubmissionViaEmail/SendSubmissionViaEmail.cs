/*
 * Turns a feedback submission into an HTML email notification and hands it to a bus publisher
 * instead of sending mail directly; the title becomes the subject, the HTML content becomes the
 * body, and recipients come from the destination definition.
 */
using System.Collections.Immutable;
using Core.Notification.Contracts;
using Core.RabbitMqTransport;
using MediatR;

namespace PublisherBackend.CustomerManagement.Feedback.SendSubmissionViaEmail;

public sealed class CommandHandler(
    IBusPublisher<EmailNotification> emailPublisher) : AsyncRequestHandler<Command>
{
    private readonly IBusPublisher<EmailNotification> _emailPublisher = emailPublisher;

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // The sender falls back to a fixed no-reply address when no user email was suggested; null
        // attachments stay null rather than becoming empty.
        var emailNotification = new EmailNotification
        {
            Subject = request.Content.Title,
            From = request.Content.SuggestedUserEmail ?? "noreply@feedback.example",
            To = request.DestinationDef.Emails,
            Content = request.Content.HtmlContent,
            ContentType = "text/html",
            Attachments = request.Content.Attachments?.Select(x => new EmailAttachment
            {
                Name = x.FileName,
                MimeType = x.MimeType,
                Data = x.Content
            }).ToImmutableArray()
        };

        await _emailPublisher.Publish(emailNotification, "email", cancellationToken);
    }
}
