/*
 * Input of a customer registration: the publisher and customer ids, plus optional identity,
 * source, phone hash, UTM and raw request data.
 */
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.Contracts;

namespace PublisherBackend.CustomerManagement.Registration;

public sealed class RegistrationRequest
{
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; }
    public string? UnauthorizedCustomerId { get; set; }
    public string? Environment { get; set; }
    public string? ExternalId { get; set; }
    public string? ExternalPlatform { get; set; }
    public string? PayrollDestination { get; set; }
    public string? ConsumerId { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? RedirectId { get; set; }
    public IReadOnlyDictionary<string, string>? QueryParameters { get; set; }
    public RegistrationPhoneHash? PhoneHash { get; set; }
    public UtmOptions? UtmOptions { get; set; }
    public JObject? RequestBody { get; set; }
}

/// <summary>
/// A phone hash, with its hashing type named as a string next to the value.
/// </summary>
public sealed record RegistrationPhoneHash(string Type, string Value);
