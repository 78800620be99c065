/*
 * Configuration view of a feedback node, built recursively from the stored entity together with
 * whatever parent and children were loaded with it.
 */
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.Extentions;
using PublisherBackend.Platform.Contracts.Retailer;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration;

public sealed record Node(
    Guid Id,
    IdNameDto? Parent,
    CustomerFeedbackNodeType Type,
    JObject Def,
    uint SortOrder,
    CustomerFeedbackNodeDestinationType DestinationType,
    JObject? DestinationDef,
    bool IsActive,
    IReadOnlyCollection<Node>? Children)
{
    /// <summary>
    /// Parent is set from ParentId alone, so its Name is null when the parent entity was not
    /// loaded. Children stay null when not loaded; otherwise they are ordered by SortOrder at every
    /// depth, since this method calls itself for each child.
    /// </summary>
    public static Node FromStorageEntity(CustomerFeedbackNode entity) => new(
        entity.Id,
        entity.ParentId is { } parentId ? new IdNameDto { Id = parentId, Name = entity.Parent?.GetNodeTitle() } : null,
        entity.Type,
        entity.Def,
        entity.SortOrder,
        entity.DestinationType,
        entity.DestinationDef,
        entity.IsActive,
        entity.Children?.OrderBy(c => c.SortOrder).Select(FromStorageEntity).ToArray());
}
