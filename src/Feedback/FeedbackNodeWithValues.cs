using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Feedback;

/// <summary>A submitted node with its values: strings for text fields, IFormFile for files.</summary>
public sealed record FeedbackNodeWithValues(CustomerFeedbackNode Node, IReadOnlyCollection<object> Values);

/// <summary>
/// Parsed from the JSON string values of a select-receipt-with-positions node.
/// </summary>
public sealed record ReceiptIdWithPositions(Guid ReceiptId, int[]? Positions);
