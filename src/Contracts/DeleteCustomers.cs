/*
 * Command deleting several of a publisher's customers, plus a request shape that also names an
 * Initiator.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Contracts.DeleteCustomers;

public sealed record Command(Guid PublisherId, string[] CustomersIds) : IRequest;

public sealed record DeleteCustomersRequest(Guid PublisherId, string Initiator, string[] CustomersIds);
