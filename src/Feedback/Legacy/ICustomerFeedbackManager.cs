/*
 * Sends a feedback notification for a publisher's customer with its attachments. An optional set
 * of extra key/value properties can be passed and defaults to null.
 */
using Microsoft.Extensions.Primitives;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PublisherBackend.CustomerManagement.Feedback.Legacy;

public interface ICustomerFeedbackManager
{
    Task SendNotification(string customerId, Guid publisherId, FeedbackRequest request, ICollection<FeedbackRequestAttachment> attachments, IEnumerable<KeyValuePair<string, StringValues>> randomProperties = null);
}
