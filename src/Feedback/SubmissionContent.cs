/*
 * Content of a submission as it is sent on: title, HTML body, attachments held in memory as bytes,
 * and optional contact details.
 */
namespace PublisherBackend.CustomerManagement.Feedback;

public sealed record SubmissionContent(
    string Title,
    string HtmlContent,
    IReadOnlyCollection<SubmissionContent.Attachment> Attachments,
    string? SuggestedUserPhone,
    string? SuggestedUserEmail)
{
    public sealed record Attachment(string FileName, string MimeType, byte[] Content);
}
