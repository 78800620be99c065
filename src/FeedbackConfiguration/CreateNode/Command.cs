/*
 * Command that creates a feedback node and returns its id, with a validator for the fields that
 * can be checked without stored data.
 */
using FluentValidation;
using MediatR;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.CreateNode;

public sealed record Command(
    Guid PublisherId,
    Guid? ParentId,
    CustomerFeedbackNodeType Type,
    JObject Def,
    uint SortOrder,
    CustomerFeedbackNodeDestinationType DestinationType,
    JObject? DestinationDef,
    bool IsActive) : IRequest<Guid>
{
    public sealed class Validator : AbstractValidator<Command>
    {
        public Validator()
        {
            // NotEmpty on a Guid rejects Guid.Empty.
            RuleFor(x => x.PublisherId).NotEmpty().WithMessage("missing");
            // IsInEnum rejects numbers that name no member; a named member such as Unknown passes
            // here.
            RuleFor(x => x.Type).IsInEnum().WithMessage("invalid");
            RuleFor(x => x.Def).NotNull().WithMessage("missing");
            RuleFor(x => x.DestinationType).IsInEnum().WithMessage("invalid");
        }
    }
}
