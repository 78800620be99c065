/*
 * Picks the visible section nodes of a submission, meaning those with any value that parses as the
 * boolean true, and orders them as a parent chain with the deepest section first and the root
 * last. A lone root section is returned as is. Otherwise SortByParent builds the order, and two
 * sections sharing a parent surface as SectionsStructureInvalidException.
 */
using MediatR;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Feedback.GetSectionsFromSubmission;

public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<FeedbackNodeWithValues>>
{
    public Task<IReadOnlyCollection<FeedbackNodeWithValues>> Handle(Query request, CancellationToken ct)
    {
        var sections = request.Values
                              .Where(x => x.Node.Type == CustomerFeedbackNodeType.Section)
                              .Where(x => x.Values.Any(v => bool.Parse((string)v))) // filter invisible sections
                              .ToArray();

        // return single sibling
        if (sections.Length == 1 && sections.Single().Node.ParentId is null)
        {
            return Task.FromResult<IReadOnlyCollection<FeedbackNodeWithValues>>(sections);
        }

        try
        {
            // ToArray runs the lazy iterator inside the try, so its exceptions are caught below.
            FeedbackNodeWithValues[] orderedSections = SortByParent(rootId: null, sections).ToArray();
            return Task.FromResult<IReadOnlyCollection<FeedbackNodeWithValues>>(orderedSections);
        }
        catch (InvalidOperationException)
        {
            throw new SectionsStructureInvalidException();
        }
    }

    /// <summary>
    /// Root A, B under A and C under B yields C, B, A; sections not on this chain are dropped.
    /// </summary>
    private IEnumerable<FeedbackNodeWithValues> SortByParent(Guid? rootId, IReadOnlyCollection<FeedbackNodeWithValues> nodes)
    {
        FeedbackNodeWithValues? child = nodes.SingleOrDefault(n => n.Node.ParentId == rootId);
        if (child is null)
        {
            yield break;
        }

        foreach (var parent in SortByParent(child.Node.Id, nodes))
        {
            yield return parent;
        }

        yield return child;
    }
}
