/*
 * Wraps one FluentValidation failure in a ValidationException, with an optional message, so it can
 * be thrown directly.
 */
using FluentValidation;
using FluentValidation.Results;

namespace PublisherBackend.CustomerManagement.Extensions;

public static class ValidationFailureExtensions
{
    public static ValidationException ToException(this ValidationFailure failure, string? message = null)
    {
        return new ValidationException(message, new[] { failure });
    }
}
