/*
 * Command to send submission content to Omnidesk with label ids, plus an optional customer id and
 * fraud level.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Feedback.SendSubmissionViaOmnidesk;

public sealed record Command(string? CustomerId, SubmissionContent Content, DestinationDef DestinationDef, string? CustomerFraudLevel)
    : IRequest;

public sealed record DestinationDef(int[] Labels);
