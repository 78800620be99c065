/*
 * Command that sets IsActive on several nodes at once and returns a total count and an affected
 * count.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.UpdateNodes;

public sealed record Command(Guid[] Ids, Command.NodesChanges Changes) : IRequest<TotalAndAffectedCounts>
{
    public sealed record NodesChanges(bool IsActive);
}

public sealed class TotalAndAffectedCounts
{
    public uint TotalCount { get; set; }
    public uint AffectedCount { get; set; }
}
