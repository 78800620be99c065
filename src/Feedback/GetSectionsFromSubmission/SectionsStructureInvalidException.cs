/*
 * Signals that the visible sections do not form one parent chain.
 */
namespace PublisherBackend.CustomerManagement.Feedback.GetSectionsFromSubmission;

public sealed class SectionsStructureInvalidException : Exception
{
}
