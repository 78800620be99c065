/*
 * Turns a feedback submission command into a help-desk ticket request and publishes it on the
 * message bus without waiting for any reply. The handler copies the customer id, suggested contact
 * details, title, destination labels, HTML body and attachments into one Case, then adds optional
 * custom fields before publishing.
 */
#region

using Core.OmnideskCommunication.Models;
using Core.RabbitMqTransport;
using MediatR;

#endregion

namespace PublisherBackend.CustomerManagement.Feedback.SendSubmissionViaOmnidesk;

public sealed class CommandHandler(IBusPublisher<PostTicketRequest> omnideskPublisher)
    : AsyncRequestHandler<Command>
{
    private readonly IBusPublisher<PostTicketRequest> _omnideskPublisher = omnideskPublisher;

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // The same HTML string fills both ContentHtml and Content, and each attachment is copied
        // field by field into a new CaseAttachment list.
        var postTicketRequest = new PostTicketRequest
        {
            Case = new Case
            {
                UserCustomId = request.CustomerId,
                UserEmail = request.Content.SuggestedUserEmail,
                UserPhone = request.Content.SuggestedUserPhone,
                Subject = request.Content.Title,
                Labels = request.DestinationDef.Labels.ToList(),
                ContentHtml = request.Content.HtmlContent,
                Content = request.Content.HtmlContent,
                CustomFields = new Dictionary<string, string>(),
                Attachments = request.Content.Attachments
                    .Select(
                        a => new CaseAttachment
                        {
                            FileName = a.FileName,
                            MimeType = a.MimeType,
                            Content = a.Content
                        })
                    .ToList()
            }
        };

        // The custom-field keys are fixed numeric strings, and each value is added only when
        // present, so a null id or fraud level leaves that key out of the dictionary.
        if (request.CustomerId != null)
        {
            postTicketRequest.Case.CustomFields.Add("3275", request.CustomerId);
        }

        if (request.CustomerFraudLevel != null)
        {
            postTicketRequest.Case.CustomFields.Add("5375", request.CustomerFraudLevel);
        }

        // The request goes out on the "omnidesk" route, and the handler returns once the publish
        // call completes.
        await _omnideskPublisher.Publish(postTicketRequest, "omnidesk", cancellationToken);
    }
}
