/*
 * Maps an external platform id to a nullable publisher id.
 */
namespace PublisherBackend.CustomerManagement.ExternalMapping;

public interface IExternalMapper
{
    Guid? MapExternalPlatformToPublisher(string externalPlatformId);
}
