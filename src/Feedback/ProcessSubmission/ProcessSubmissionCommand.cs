using MediatR;

namespace PublisherBackend.CustomerManagement.Feedback.ProcessSubmission;

/// <summary>Values by node id: strings for text fields, IFormFile for files.</summary>
public sealed record ProcessSubmissionCommand(
    Guid PublisherId,
    string? CustomerId,
    IReadOnlyDictionary<Guid, IReadOnlyCollection<object>> FormValues) : IRequest<Guid>;
