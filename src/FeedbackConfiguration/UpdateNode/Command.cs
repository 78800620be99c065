/*
 * Command that replaces every settable field of a stored node and returns its id. Its validator is
 * built around that stored node, so the new parent can be checked against the node's own subtree.
 */
using FluentValidation;
using MediatR;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.UpdateNode;

public sealed record Command(Guid Id, Command.NodeChanges Changes) : IRequest<Guid>
{
    public sealed record NodeChanges(
        Guid? ParentId,
        CustomerFeedbackNodeType Type,
        JObject Def,
        uint SortOrder,
        CustomerFeedbackNodeDestinationType DestinationType,
        JObject? DestinationDef,
        bool IsActive);

    /// <summary>Checks the changes against the stored node (loaded with its descendants).</summary>
    public sealed class Validator : AbstractValidator<Command>
    {
        public Validator(CustomerFeedbackNode node)
        {
            RuleFor(x => x.Changes.Type).IsInEnum().WithMessage("invalid");
            RuleFor(x => x.Changes.Def).NotNull().WithMessage("missing");
            RuleFor(x => x.Changes.DestinationType).IsInEnum().WithMessage("invalid");
            // The failure context is never used, so this rule records no failure of its own. The
            // parent check takes effect only if NodeParentChangeValidator.Validate throws.
            RuleFor(x => x.Changes.ParentId).Custom((parentId, _) => new NodeParentChangeValidator().Validate(node, parentId));
        }
    }
}
