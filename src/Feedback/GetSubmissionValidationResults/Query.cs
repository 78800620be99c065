/*
 * Query taking submitted feedback nodes with their values, answered with FluentValidation
 * failures.
 */
using FluentValidation.Results;
using MediatR;

namespace PublisherBackend.CustomerManagement.Feedback.GetSubmissionValidationResults;

public sealed record Query(IReadOnlyCollection<FeedbackNodeWithValues> Values) : IRequest<IReadOnlyCollection<ValidationFailure>>;
