/*
 * An amount paired with the moment it expires.
 */
namespace PublisherBackend.CustomerManagement.Retriever;

public sealed record ExpiringAmount(long Amount, DateTime ExpiresAt);
