/*
 * Helpers for feedback nodes that read a node's title from its definition and sort a node tree by
 * SortOrder at every level.
 */
using System.Collections.Immutable;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Extentions;

internal static class CustomerFeedbackNodeExtentions
{
    private const string NodeTitleKey = "title";

    public static string? GetNodeTitle(this CustomerFeedbackNode node)
    {
        // Returns null when the definition has no title entry.
        return node.Def.GetValue(NodeTitleKey)?.ToString();
    }

    /// <summary>
    /// Lazily yields nodes in SortOrder order and replaces each yielded node's Children with a
    /// sorted array, so enumerating the result changes the nodes themselves.
    /// </summary>
    public static IEnumerable<CustomerFeedbackNode> SortRecursive(this IEnumerable<CustomerFeedbackNode> nodes)
    {
        foreach (var child in nodes.OrderBy(x => x.SortOrder))
        {
            if (child.Children != null)
            {
                child.Children = child.Children.SortRecursive().ToImmutableArray();
            }

            yield return child;
        }
    }
}
