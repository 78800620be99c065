/*
 * MediatR command taking a publisher and an Auth_code, answered with a token string.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Contracts.SberId.RegisterCustomer;

public sealed record Command(Guid PublisherId, string Auth_code) : IRequest<ResultElement>;

public sealed record ResultElement(string Token);
