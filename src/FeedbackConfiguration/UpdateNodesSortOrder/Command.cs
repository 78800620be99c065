/*
 * Command to insert, remove or move a node within its siblings' order. Its validator limits the
 * new position by the number of siblings.
 */
using FluentValidation;
using MediatR;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.UpdateNodesSortOrder;

/// <summary>
/// Constructor names differ from the properties: sortOrder becomes Position,
/// multiLevelSortOrderChange becomes IsParentChanged, and saveChanges is inverted into
/// SuppressSaveChanges, so the default true gives false.
/// </summary>
public sealed class Command(
    Guid id,
    Guid? parentId,
    uint sortOrder,
    uint oldSortOrder,
    Command.SortOrderChangeType sortOrderChangeType,
    bool multiLevelSortOrderChange = false,
    bool saveChanges = true) : IRequest
{
    public Guid Id { get; } = id;
    public Guid? ParentId { get; } = parentId;
    public uint Position { get; } = sortOrder;
    public uint OldPosition { get; } = oldSortOrder;
    public SortOrderChangeType ChangeType { get; } = sortOrderChangeType;
    public bool IsParentChanged { get; } = multiLevelSortOrderChange;
    public bool SuppressSaveChanges { get; } = !saveChanges;

    /// <summary>
    /// Aliases share values: Add equals Insert (0), Increase equals MoveDown (2) and Reduce equals
    /// MoveUp (3), so no comparison or switch can tell an alias from its member.
    /// </summary>
    public enum SortOrderChangeType
    {
        Insert,
        Delete,
        MoveDown,
        MoveUp,
        Add = Insert,
        Increase = MoveDown,
        Reduce = MoveUp
    }

    /// <summary>Checks the new place against the siblings (the node itself left out).</summary>
    public sealed class Validator : AbstractValidator<Command>
    {
        public Validator(CustomerFeedbackNode[] siblings)
        {
            RuleFor(x => x.ChangeType).IsInEnum().WithMessage("invalid");
            // Position may equal the sibling count, meaning after the last sibling: with 3
            // siblings, positions 0 to 3 pass and 4 fails. Delete has no bound. The failure is
            // reported under the constructor's name, sortOrder.
            RuleFor(x => x.Position)
                .LessThanOrEqualTo((uint)siblings.Length)
                .When(x => x.ChangeType != SortOrderChangeType.Delete)
                .OverridePropertyName("sortOrder")
                .WithMessage("invalid");
        }
    }
}
