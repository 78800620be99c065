/*
 * Request for a customer's fraud level as text, answered with QueryHandler.ResultElement.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Feedback.GetCustomerFraudLevelString;

public sealed record Query(string CustomerId, Guid PublisherId) : IRequest<QueryHandler.ResultElement>;
