/*
 * MediatR query for one customer's registration; the result type is nullable, so the answer can be
 * null. Consent and verification flags are nullable bools, and AdditionalInformation stays a raw
 * Newtonsoft JObject.
 */
using MediatR;
using Newtonsoft.Json.Linq;

namespace PublisherBackend.CustomerManagement.Contracts.Customer.GetRegistration;

public sealed record Query(Guid PublisherId, string CustomerId) : IRequest<ResultElement?>;

public sealed record ResultElement(
    Guid Id,
    Guid PublisherId,
    string CustomerId,
    string? QueryParameters,
    string? FirstName,
    string? LastName,
    bool? IsEmailVerified,
    string? PhoneCode,
    string? PhoneNumber,
    string? Email,
    bool? AgreesOnPersonalDataProcess,
    bool? AgreesOnLoyalty,
    bool? AgreesOnAdvertisements,
    JObject? AdditionalInformation,
    DateTime CreatedAt,
    DateTime UpdatedAt);
