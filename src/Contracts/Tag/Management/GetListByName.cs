/*
 * Query sending a collection of tag names within a publisher, answered with IdName pairs.
 */
using Core.Contracts;
using MediatR;

namespace PublisherBackend.CustomerManagement.Contracts.Tag.Management.GetListByName;

public sealed record Query(Guid PublisherId, IReadOnlyCollection<string> TagNames) : IRequest<IReadOnlyCollection<IdName>>;
