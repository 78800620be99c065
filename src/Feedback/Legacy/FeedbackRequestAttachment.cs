/*
 * Carries one uploaded file's name, MIME type and raw bytes.
 */
namespace PublisherBackend.CustomerManagement.Feedback.Legacy;

public class FeedbackRequestAttachment
{
    public string Name { get; set; }
    public string MimeType { get; set; }
    public byte[] Data { get; set; }
}
