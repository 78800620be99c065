/*
 * MediatR query by publisher and customer, answered with a single mailing-consent flag.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Contracts.Customer.GetIsCustomerAgreeToMailing;

public sealed record Query(Guid PublisherId, string CustomerId) : IRequest<ResultElement>;

public sealed record ResultElement(bool IsAgreeToMailing);
