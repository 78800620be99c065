/*
 * Command with an optional phone code and phone number for one customer.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Contracts.UpdateCustomer.Phone;

public sealed record Command(Guid PublisherId, string CustomerId, string? PhoneCode, string? PhoneNumber) : IRequest;
