/*
 * Validates a query's feedback nodes by running every injected validator on every node and
 * gathering all failures into one list, ordered by node and then by validator. An empty Values
 * collection, or no validators, yields an empty list.
 */
using System.Collections.Immutable;
using FluentValidation;
using FluentValidation.Results;
using MediatR;

namespace PublisherBackend.CustomerManagement.Feedback.GetSubmissionValidationResults;

public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<ValidationFailure>>
{
    private readonly IReadOnlyCollection<IValidator<FeedbackNodeWithValues>> _validators;

    public QueryHandler(IEnumerable<IValidator<FeedbackNodeWithValues>> validators)
    {
        // The validators are snapshotted once, so every Handle call iterates the same set without
        // re-enumerating the injected sequence.
        _validators = validators.ToImmutableArray();
    }

    public async Task<IReadOnlyCollection<ValidationFailure>> Handle(Query request,
        CancellationToken cancellationToken)
    {
        var result = new List<ValidationFailure>();

        foreach (var node in request.Values)
        {
            foreach (var validator in _validators)
            {
                var validationResult = await validator.ValidateAsync(node, cancellationToken);

                if (!validationResult.IsValid)
                {
                    result.AddRange(validationResult.Errors);
                }
            }
        }

        return result;
    }
}
