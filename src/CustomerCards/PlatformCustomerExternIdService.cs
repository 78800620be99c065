/*
 * Registers a card number as an external id of a platform customer by POSTing JSON to the
 * platform's v3 customers API. Failure status codes are turned into domain exceptions. The HTTP
 * client comes from the factory, with publisher-specific authorization resolved through the config
 * hub client.
 */
using System.Text;
using Core.Exceptions;
using Core.Extensions;
using FluentValidation.Results;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Extensions;
using PublisherBackend.CustomerManagement.CustomerProperties;
using PublisherBackend.Storage.Models;
using ValidationException = FluentValidation.ValidationException;

namespace PublisherBackend.CustomerManagement.CustomerCards;

public class PlatformCustomerExternIdService : IPlatformCustomerExternIdService
{
	/// <summary>
	/// These serializer settings are shared across calls. Property names and enum values are both
	/// written in camelCase, so the body has the shape {"id": ..., "type": ...}.
	/// </summary>
	private static readonly JsonSerializerSettings JsonSettings = new()
	{
		ContractResolver = new DefaultContractResolver
		{
			NamingStrategy = new CamelCaseNamingStrategy()
		},
		Converters = { new StringEnumConverter(new CamelCaseNamingStrategy()) }
	};


	private readonly IConfigHubClient _configHub;
	private readonly IHttpClientFactory _httpClientFactory;

	public PlatformCustomerExternIdService(
		IHttpClientFactory httpClientFactory,
		IConfigHubClient configHub)
	{
		_httpClientFactory = httpClientFactory;
		_configHub = configHub;
	}

	public async Task StoreExternId(Guid publisherId, string customerId, string cardNumber, CustomerCardType type)
	{
		customerId.NotNullOrWhiteSpace(nameof(customerId));
		cardNumber.NotNullOrWhiteSpace(nameof(cardNumber));
		// The enum's default value is rejected, just as a blank string is.
		type.NotEnumDefault(nameof(type));

		var requestContent = new StoreExternIdRequest(cardNumber, type);

		var body = JsonConvert.SerializeObject(requestContent, JsonSettings);

		var content = new StringContent(body, Encoding.UTF8, "application/json");
		var httpClient = await _httpClientFactory.CreatePlatformClientWithAuthorizationAsync(_configHub, publisherId, nameof(PlatformCustomerExternIdService));

		// The customer id is escaped so characters such as '/' or '?' stay inside one path
		// segment.
		using var response = await httpClient.PostAsync("v3/customers/" + Uri.EscapeDataString(customerId) + "/extern-ids", content);

		// The body is read before the status check so that a 400 can carry the platform's message.
		var respBody = await response.Content.ReadAsStringAsync();
		var statusCode = (int)response.StatusCode;

		// Only 200 and 201 count as success. For example, a 409 falls through to an
		// HttpRequestException with the message "409".
		if (statusCode is not (200 or 201))
		{
			switch (statusCode)
			{
				case 400: throw new ValidationException(respBody, new[] { new ValidationFailure("Platform", "InvalidModel") });
				case 401: throw new PublisherUnauthorizedException();
				case 404: throw new NotFoundException();
				default:
					throw new HttpRequestException(statusCode.ToString());
			}
		}
	}

	/// <summary>
	/// Id carries the card number, not the customer id.
	/// </summary>
	private sealed record StoreExternIdRequest(string Id, CustomerCardType Type);
}
