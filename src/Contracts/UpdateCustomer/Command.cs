/*
 * Command with an optional phone code, phone number and email for one customer.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Contracts.UpdateCustomer;

public sealed record Command(Guid PublisherId, string CustomerId, string? PhoneCode, string? PhoneNumber, string? Email)
    : IRequest;
