/*
 * Command to send a submission's content to the email addresses named in its destination.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Feedback.SendSubmissionViaEmail;

public sealed record Command(string? CustomerId, SubmissionContent Content, DestinationDef DestinationDef) : IRequest;

public sealed record DestinationDef(string[] Emails);
