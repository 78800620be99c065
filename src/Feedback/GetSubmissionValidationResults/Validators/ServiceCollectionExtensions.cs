/*
 * Registers the per-node-type submission validators as singletons under one shared interface.
 */
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;

namespace PublisherBackend.CustomerManagement.Feedback.GetSubmissionValidationResults.Validators;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCustomerFeedbackSubmissionNodesValidators(this IServiceCollection services)
    {
        // All seven share IValidator<FeedbackNodeWithValues>, so resolving an enumerable of it
        // yields every one, and those here each apply only to their own node type through When.
        // Resolving a single instance yields the last one, FilesInputValidator.
        return services.AddSingleton<IValidator<FeedbackNodeWithValues>, EmailInputValidator>()
                       .AddSingleton<IValidator<FeedbackNodeWithValues>, PhoneInputValidator>()
                       .AddSingleton<IValidator<FeedbackNodeWithValues>, SelectOneOfInputValidator>()
                       .AddSingleton<IValidator<FeedbackNodeWithValues>, SinglelineTextInputValidator>()
                       .AddSingleton<IValidator<FeedbackNodeWithValues>, MultilineTextInputValidator>()
                       .AddSingleton<IValidator<FeedbackNodeWithValues>, SelectReceiptWithPositionsInputValidator>()
                       .AddSingleton<IValidator<FeedbackNodeWithValues>, FilesInputValidator>();
    }
}
