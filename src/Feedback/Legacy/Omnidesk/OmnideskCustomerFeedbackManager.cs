/*
 * Turns a feedback request into a stored feedback row and a queued ticket. SendNotification
 * validates the request and reads the per-publisher config, which must give a group id and a
 * subject. It uploads each attachment publicly and builds two texts: a plain one saved with the
 * CustomerFeedback row and an HTML one sent as the ticket body. Custom fields, labels and campaign
 * or brand details are added before the ticket is published.
 */
using System.Net;
using System.Text;
using FluentValidation;
using Core.RabbitMqTransport;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using PublisherBackend.Storage;
using Core.OmnideskCommunication.Models;
using PublisherBackend.CustomerManagement.Feedback.GetCustomerFraudLevelString;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Dto;
using PublisherBackend.Storage.Models;
using Core.Extensions;
using Core.Cloud.Storage;
using MediatR;

namespace PublisherBackend.CustomerManagement.Feedback.Legacy.Omnidesk;

/// <summary>
/// Обратная связь через Omnidesk
/// </summary>
public class OmnideskCustomerFeedbackManager(
    IBusPublisher<PostTicketRequest> omnideskPublisher,
    PublisherBackendDbContext dbContext,
    IValidator<FeedbackRequest> feedbackNotificationValidator,
    IValidator<ICollection<FeedbackRequestAttachment>> attachmentsValidator,
    IAssetManager assetManager,
    IMediator mediator,
    IConfigHubClient configHub)
    : BaseCustomerFeedbackManager(feedbackNotificationValidator, attachmentsValidator), ICustomerFeedbackManager
{
    /// <summary>
    /// The request must pass both validators, and the config must have a GroupId and a non-blank
    /// EmailSubject; otherwise the method throws before anything is uploaded or stored. An empty
    /// customerId skips the customer and fraud-level fields.
    /// </summary>
    public async Task SendNotification(string customerId,
        Guid publisherId,
        FeedbackRequest request,
        ICollection<FeedbackRequestAttachment>? attachments,
        IEnumerable<KeyValuePair<string, StringValues>>? randomProperties = null)
    {
        request.TrimStringValues();
        // Валидация данных
        await ValidateAndThrowIfInvalid(request, attachments);

        var configOmnidesk = await configHub.GetValue<OmnideskConfig>("omnidesk", publisherId);

        if (configOmnidesk.GroupId == null)
        {
            throw new ArgumentException("Invalid groupId");
        }

        if (string.IsNullOrWhiteSpace(configOmnidesk.EmailSubject))
        {
            throw new ArgumentException("Invalid email subject.");
        }
        
        // An empty name is replaced by a fixed placeholder, which then appears both in the stored
        // row and as the ticket's user name.
        if (string.IsNullOrEmpty(request.Name))
        {
            request.Name = "Аноним";
        }

        var uploadedAttachments = new List<string>();
        if (attachments is not null)
        {
            foreach (var attachment in attachments)
            {
                // Each attachment gets a fresh GUID key, so identical files are stored separately.
                // The returned URIs feed both texts and the image tags.
                var attachmentUri = await assetManager.SavePublic(Guid.NewGuid().ToString(), attachment.Data, attachment.MimeType);
                uploadedAttachments.Add(attachmentUri.ToString());
            }
        }

        var content = string.Empty;
        var htmlContent = string.Empty;
        // Extra properties are prepended as "key: value<br>" lines, and only the HTML copy is
        // encoded. For example, properties a=1 and b=2 give "a: 1<br>" and "b: 2<br>" on separate
        // lines, followed by a newline and <br>.
        if (randomProperties.NotEmpty())
        {
            var infoSb = new StringBuilder();
            var htmlInfoSb = new StringBuilder();
            foreach (var (k, v) in randomProperties)
            {
                infoSb.AppendLine($"{k}: {v}<br>");
                htmlInfoSb.AppendLine($"{WebUtility.HtmlEncode($"{k}")}: {WebUtility.HtmlEncode($"{v}")}<br>");
            }

            content = $"{infoSb?.ToString()}{Environment.NewLine}<br>";
            htmlContent = $"{htmlInfoSb}{Environment.NewLine}<br>";
        }

        content += request.Message.Trim();
        htmlContent += WebUtility.HtmlEncode(request.Message.Trim());

        // Attachment URLs are appended after a blank line, one per line. The second branch is
        // reached only when the message and properties left the text empty.
        if (uploadedAttachments.Count > 0)
        {
            content = !string.IsNullOrEmpty(content)
                ? $"{content}\n\n{string.Join("\n", uploadedAttachments)}"
                : string.Join("\n", uploadedAttachments) ?? "";
            htmlContent = !string.IsNullOrEmpty(htmlContent)
                ? $"{htmlContent}\n\n{string.Join("\n", uploadedAttachments)}"
                : string.Join("\n", uploadedAttachments) ?? "";
        }

        var feedbackDb = new CustomerFeedback
        {
            Id = Guid.NewGuid(),
            CreatedAt = DateTime.UtcNow,
            Email = request.Email.Trim(),
            Phone = request.Phone,
            Name = request.Name,
            Message = content,
            ReceiptId = request.ReceiptId,
            ReceiptPositions = request.ReceiptPositions,
            FeedbackLabel = request.FeedbackLabel,
            BrandName = request.BrandName,
            PublisherId = publisherId
        };

        if (request.ReceiptItemCampaigns.NotEmpty())
        {
            // Item campaigns are stored as a JSON string and campaign codes as an array; both stay
            // unset when empty.
            feedbackDb.ReceiptItemCampaigns = JsonConvert.SerializeObject(request.ReceiptItemCampaigns);
        }

        if (request.ReceiptCampaignCodes.NotEmpty())
        {
            feedbackDb.ReceiptCampaignCodes = request.ReceiptCampaignCodes.ToArray();
        }

        // The row is only tracked here; the insert happens at SaveChangesAsync below.
        dbContext.Add(feedbackDb);

        // Подготавливаем дополнительные поля
        var customFields = new Dictionary<string, string>();

        // Keys are numeric field ids of the ticket system. The fraud-level fields are added only
        // when the mediator returns a result.
        if (!string.IsNullOrEmpty(customerId))
        {
            customFields.Add("3275", customerId);

            var fraudLevelString = await mediator.Send(new Query(customerId, publisherId));
            
            if (fraudLevelString != null)
            {
                customFields.Add("5375", fraudLevelString.Level);
                customFields.Add("6727", fraudLevelString.Description);
            }
        }

        if (request.ReceiptId != null)
        {
            // The receipt id is formatted as 32 hex digits without hyphens.
            customFields.Add("3276", request.ReceiptId?.ToString("N"));
        }

        if (request.ReceiptPositions != null)
        {
            // Positions are joined with commas, so positions 1 and 4 become "1,4".
            customFields.Add("3277", string.Join(",", request.ReceiptPositions));
        }

        var labels = new List<int>();

        // A non-numeric FeedbackLabel is dropped, which leaves the ticket without labels.
        if (int.TryParse(request.FeedbackLabel, out var fbLabel))
        {
            labels.Add(fbLabel);
        }

        var contentBuilder = new StringBuilder();

        if (!string.IsNullOrEmpty(htmlContent))
        {
            contentBuilder.Append(htmlContent);
        }

        // To be observed for legacy feedback requests.
        if (request.ReceiptItemCampaigns != null)
        {
            if (!string.IsNullOrEmpty(content))
            {
                contentBuilder.Append("<br><br>");
            }

            contentBuilder.Append("<strong>Проблемные позиции:</strong>");
            contentBuilder.Append("<br><br>");
            contentBuilder.Append("<ul>");

            foreach (var item in request.ReceiptItemCampaigns)
            {
                // Codes and indexes are HTML-encoded, so a code such as a<b renders literally
                // inside <code>.
                var campaigns = item.CampaignCodes.Select(x => $"<code>{WebUtility.HtmlEncode($"{x}")}</code>");
                
                contentBuilder.Append($"<li>№ {WebUtility.HtmlEncode($"{item.Index}")}: {string.Join(", ", campaigns)}</li>");
            }

            contentBuilder.Append("</ul>");
        }
        else if (request.ReceiptCampaignCodes != null)
        {
            if (!string.IsNullOrEmpty(content))
            {
                contentBuilder.Append("<br><br>");
            }

            contentBuilder.Append("<strong>Проблемные акции:</strong>");
            contentBuilder.Append("<br><br>");
            contentBuilder.Append("<ul>");

            foreach (var item in request.ReceiptCampaignCodes)
            {
                contentBuilder.Append($"<li>{WebUtility.HtmlEncode($"{item}")}</li>");
            }

            contentBuilder.Append("</ul>");
        }
        else if (!string.IsNullOrEmpty(request.BrandName))
        {
            if (!string.IsNullOrEmpty(content))
            {
                contentBuilder.Append("<br><br>");
            }

            contentBuilder.Append($"<strong>Проблема с брендом:</strong> {WebUtility.HtmlEncode(request.BrandName)}");
        }

        // Attachments appear as inline images after the message and details.
        if (uploadedAttachments.Any())
        {
            contentBuilder.Append("<br><br>");
            foreach (var uploadedAttachment in uploadedAttachments)
            {
                contentBuilder.Append($"<img src=\"{uploadedAttachment}\" alt=\"image\" />");
            }
        }

        var postTicketRequest = new PostTicketRequest
        {
            Case = new Case
            {
                UserFullName = request.Name,
                UserEmail = request.Email,
                UserPhone = request.Phone,
                GroupId = configOmnidesk.GroupId.Value,
                Subject = configOmnidesk.EmailSubject,
                ContentHtml = contentBuilder.Length > 0 ? contentBuilder.ToString() : "Empty message",
                Labels = labels,
                CustomFields = customFields
            }
        };

        // The ticket is queued only after the row is stored, so if saving throws, nothing is
        // published.
        await dbContext.SaveChangesAsync();

        await omnideskPublisher.Publish(postTicketRequest, "omnidesk");
    }
}
