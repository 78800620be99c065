/*
 * Rejects a parent change that would place a node under itself or under one of its own
 * descendants. An unchanged parent skips the check.
 */
using FluentValidation;
using FluentValidation.Results;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

public sealed class NodeParentChangeValidator
{
    public void Validate(CustomerFeedbackNode node, Guid? updatedParentId)
    {
        if (node.ParentId == updatedParentId)
        {
            return;
        }

        // Walks the node's loaded Children recursively, treating null Children as empty. For
        // A→B→C, a new parent of A, B or C throws.
        var newParentInSubtree = node.Id == updatedParentId ? node : Descendants(node).FirstOrDefault(c => c.Id == updatedParentId);
        if (newParentInSubtree != null)
        {
            throw new ValidationException(new[] { new ValidationFailure("@", "Child element cannot be parent") });
        }
    }

    private static IEnumerable<CustomerFeedbackNode> Descendants(CustomerFeedbackNode node) =>
        node.Children?.SelectMany(c => Descendants(c).Prepend(c)) ?? [];
}
