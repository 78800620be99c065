/*
 * Command to delete the feedback node with the given id.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.DeleteNode;

public sealed record Command(Guid Id) : IRequest;
