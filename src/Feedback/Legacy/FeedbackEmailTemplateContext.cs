/*
 * Plain property bag with a sender's email, name, message and customer id, plus an optional
 * receipt id, receipt positions and page URIs; it holds no logic.
 */
namespace PublisherBackend.CustomerManagement.Feedback.Legacy
{
    public class FeedbackEmailTemplateContext
    {
        public string Email { get; set; }

        public string Name { get; set; }

        public string Message { get; set; }

        public string CustomerId { get; set; }

        public Guid? ReceiptId { get; set; }

        public int[]? ReceiptPositions { get; set; }

        public string? SupportPageUri { get; set; }

        public string? SignalReceiptPageUri { get; set; }

        public string? SignalScansPageUri { get; set; }
    }
}
