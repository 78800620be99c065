/*
 * MediatR query answering with a bool for a publisher and a set of customer ids.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Contracts.CheckCustomersExist;

public sealed record Query(Guid PublisherId, string[] Ids) : IRequest<bool>;
