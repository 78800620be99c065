/*
 * MediatR command that takes only a customer id and returns a password string.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Contracts.PelvoTo.GeneratePasswordFromCustomerId;

public sealed record Command(string CustomerId) : IRequest<ResultElement>;

public sealed record ResultElement(string Password);
