/*
 * Query for one feedback configuration node by its id.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.GetNodeById;

public sealed record Query(Guid Id) : IRequest<Node>;
