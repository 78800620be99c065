/*
 * Takes submitted nodes with their values and returns a collection of the same shape.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Feedback.GetSectionsFromSubmission;

public sealed record Query(IReadOnlyCollection<FeedbackNodeWithValues> Values) : IRequest<IReadOnlyCollection<FeedbackNodeWithValues>>;
