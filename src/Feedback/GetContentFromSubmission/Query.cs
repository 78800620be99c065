/*
 * Query taking submitted feedback nodes split into sections and values, answered with
 * SubmissionContent.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Feedback.GetContentFromSubmission;

public sealed record Query(IReadOnlyCollection<FeedbackNodeWithValues> Sections, IReadOnlyCollection<FeedbackNodeWithValues> Values)
    : IRequest<SubmissionContent>;
