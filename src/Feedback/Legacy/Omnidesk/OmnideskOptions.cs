/*
 * Holds a fixed email subject and a numeric group id for tickets.
 */
namespace PublisherBackend.CustomerManagement.Feedback.Legacy.Omnidesk;

public class OmnideskOptions
{
    public string EmailSubject { get; set; }
    public int GroupId { get; set; }
}
