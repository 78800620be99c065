/*
 * Wires the module into DI: a Postgres PublisherBackendDbContext with snake_case names, plus
 * MediatR handlers, validators and AutoMapper profiles scanned from this assembly. It also adds
 * scoped service bindings found by reflection and three option sections. Every MediatR request
 * passes through ValidationBehavior, so a request that fails any of its validators throws before
 * its handler runs.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PublisherBackend.CustomerManagement.Contracts.Info;
using PublisherBackend.CustomerManagement.ExternalMapping;
using PublisherBackend.CustomerManagement.Feedback;
using PublisherBackend.CustomerManagement.Feedback.GetSubmissionValidationResults.Validators;
using PublisherBackend.CustomerManagement.Feedback.Legacy;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement;

public static class CustomerManagementServiceCollectionExtensions
{
    public static IServiceCollection AddCustomerManagement(this IServiceCollection services, IConfiguration configuration)
    {
        var assembly = typeof(AssemblyMarker).Assembly;
        services.AddDbContext<PublisherBackendDbContext>(options => options
            .UseNpgsql(configuration.GetConnectionString("PublisherBackend"))
            .UseSnakeCaseNamingConvention());
        services.AddMediatR(assembly);
        // Registered as an open generic, so each request type gets its own closed
        // ValidationBehavior, holding the validators registered for that type.
        services.AddTransient(typeof(IPipelineBehavior<,>), typeof(ValidationBehavior<,>));
        // Validators that DI can build; the submission node validators are added once below.
        services.AddValidatorsFromAssembly(assembly, ServiceLifetime.Scoped, r =>
            r.InterfaceType != typeof(IValidator<FeedbackNodeWithValues>)
            && r.ValidatorType.GetConstructors().All(c => c.GetParameters().All(p => p.ParameterType.IsInterface)));
        services.AddCustomerFeedbackSubmissionNodesValidators();
        // The configuration action is empty, so profiles come only from scanning this assembly.
        services.AddAutoMapper(_ => { }, assembly);
        // Each module service interface bound to its one class.
        var bindings = assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false })
            .SelectMany(t => t.GetInterfaces().Where(i => i.Assembly == assembly && !i.IsGenericType).Select(i => (Contract: i, Type: t)))
            .GroupBy(b => b.Contract).Where(g => g.Count() == 1).Select(g => g.Single());
        // A non-generic interface declared in this assembly is bound only if exactly one concrete
        // class implements it; with two implementers the group count is 2, and neither is
        // registered. A class implementing two such interfaces gets two separate registrations, so
        // each interface resolves its own instance in a scope.
        foreach (var (contract, type) in bindings)
            services.AddScoped(contract, type);
        // Each options type binds the section named after its class, and a missing section leaves
        // the defaults: Email.IsEnabled stays false unless
        // CommunicationChannelsVerificationConfig:Email:IsEnabled is set.
        services.Configure<ExternalMappingOptions>(configuration.GetSection(nameof(ExternalMappingOptions)));
        services.Configure<CommunicationChannelsVerificationConfig>(configuration.GetSection(nameof(CommunicationChannelsVerificationConfig)));
        services.Configure<FeedbackRequestPropertyOptions>(configuration.GetSection(nameof(FeedbackRequestPropertyOptions)));
        return services;
    }

    /// <summary>
    /// Validators run one at a time, in resolution order. The first failure throws
    /// ValidationException, so later validators and the handler are skipped. With no validators for
    /// TRequest, it goes straight to next.
    /// </summary>
    private sealed class ValidationBehavior<TRequest, TResponse>(IEnumerable<IValidator<TRequest>> validators)
        : IPipelineBehavior<TRequest, TResponse> where TRequest : notnull
    {
        public async Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken, RequestHandlerDelegate<TResponse> next)
        {
            foreach (var validator in validators)
                await validator.ValidateAndThrowAsync(request, cancellationToken);
            return await next();
        }
    }
}
