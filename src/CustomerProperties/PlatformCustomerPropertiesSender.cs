/*
 * Tells the external platform that a customer property key was created or updated, then turns the
 * reply's status code into an exception. It posts a JSON body holding only the key through the
 * publisher's platform client. That client comes from a factory extension that takes ConfigHub and
 * the publisher id for authorization, so each call can use a different publisher's credentials.
 * PropertyManager calls this before it touches its own database.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Core.Exceptions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Extensions;

namespace PublisherBackend.CustomerManagement.CustomerProperties;

public class PlatformCustomerPropertiesSender : IPlatformCustomerPropertiesSender
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<IPlatformCustomerPropertiesSender> _logger;
    private readonly IConfigHubClient _configHub;

    public PlatformCustomerPropertiesSender(
        IHttpClientFactory httpClientFactory,
        ILogger<IPlatformCustomerPropertiesSender> logger,
        IConfigHubClient configHub)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _configHub = configHub;
    }

    public async Task CreateOrUpdate(Guid publisherId, string customerId, Core.CustomerProperties.CustomerPropertyKeys key)
    {
        // Only the key is serialized; the property value is not part of this request.
        var req = JsonConvert.SerializeObject(
            new CreateOrUpdatePlatformRequest
            {
                Key = key
            });
        _logger.LogDebug("Requested sending of " + req);
        var requestBody = new StringContent(req,Encoding.UTF8, "application/json");
        var client = await _httpClientFactory.CreatePlatformClientWithAuthorizationAsync(_configHub, publisherId, nameof(PlatformCustomerPropertiesSender));
        using var response = await client.PostAsync($"v3/customers/{customerId}/properties", requestBody);
        var content = await response.Content.ReadAsStringAsync();
        // Only 200 counts as success. Any other code, such as 201 or 204, falls to the default
        // branch and throws with the numeric status as its message.
        switch ((int) response.StatusCode)
        {
            case 200:
                return;
            case 400:
                throw new ValidationException(content);
            case 401:
                throw new PublisherUnauthorizedException();
            case 404:
                throw new NotFoundException();
            default:
                throw new HttpRequestException(((int) response.StatusCode).ToString());
        }
	}
}
