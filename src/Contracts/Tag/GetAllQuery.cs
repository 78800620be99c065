/*
 * MediatR query by publisher and customer, answered as a list of IdName values.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Contracts.Tag;

public sealed record GetAllQuery(Guid PublisherId, string CustomerId) : IRequest<List<Core.Contracts.IdName>>;
