/*
 * Query and result shapes for one customer's tags: each entry has its own id, the tag as an
 * IdName<Guid>, and a creation time.
 */
using Core.Contracts;
using MediatR;

namespace Core.CustomerManagement.Contracts.Tag.Management.CustomerTag;

public sealed record GetQuery(Guid PublisherId, string CustomerId) : IRequest<ResultElement>;

public sealed record ResultElement(Guid PublisherId, string CustomerId, List<CustomerTag> Tags);

public sealed record CustomerTag(Guid Id, IdName<Guid> Tag, DateTime CreatedAt);
