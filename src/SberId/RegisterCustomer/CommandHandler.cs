/*
 * Registers or refreshes a customer from a SberId login. It exchanges the authorization code for
 * tokens over a client-certificate TLS connection and reads the customer id from the id_token's
 * sub claim. It then obtains a token through the mediator, fetches the user profile, writes the
 * customer record and records email and phone as communication channels. Settings come per
 * publisher from the config hub, while the certificate file path comes from local configuration. A
 * non-success HTTP response is logged and turned into a SberId exception, which stops the flow.
 */
using System.Security.Cryptography.X509Certificates;

using MediatR;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json.Linq;

using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerManagement.Contracts.SberId.RegisterCustomer;
using PublisherBackend.CustomerManagement.Customers;
using PublisherBackend.CustomerManagement.SberId.Exceptions;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.Model.Enums;
using PublisherBackend.TokenRetriever.Contracts;

namespace PublisherBackend.CustomerManagement.SberId.RegisterCustomer
{
    public class CommandHandler
        : IRequestHandler<Command, ResultElement>
    {
        private readonly IConfigHubClient _configHubClient;
        private readonly IConfiguration _configuration;
        private readonly ILogger<CommandHandler> _logger;
        private readonly IMediator _mediator;
        private readonly ICustomerManager _customerManager;
        /// <summary>
        /// Both endpoints are relative and resolve against the per-publisher BaseAddress set on the
        /// HttpClient.
        /// </summary>
        private const string TokensEndpoint = "tokens/v2/oidc";
        private const string UserInfoEndpoint = "sberbankid/v2.1/userinfo";

        public CommandHandler(IConfigHubClient configHubClient, IConfiguration configuration,
            ILogger<CommandHandler> logger, IMediator mediator, ICustomerManager customerManager)
        {
            _configHubClient = configHubClient;
            _configuration = configuration;
            _logger = logger;
            _mediator = mediator;
            _customerManager = customerManager;
        }

        public async Task<ResultElement> Handle(Command request, CancellationToken ct)
        {
            var sberIdSettings = await _configHubClient.GetValue<SberIdSettings>(SberIdSettings.ConfigPath, request.PublisherId, false);
            // The certificate file path comes from local configuration, but its password comes
            // from the publisher's settings. The certificate is presented on every request made
            // through the handler below.
            var cert = new X509Certificate2(_configuration.GetValue<string>("sberIdCertificatePath"), sberIdSettings.CertificatePassword);
            // This policy is used only for the server chain check. Revocation is not checked, and
            // a chain ending at an unknown root is still accepted.
            var chainPolicy = new X509ChainPolicy
            {
                RevocationMode = X509RevocationMode.NoCheck,
                RevocationFlag = X509RevocationFlag.EntireChain,
                VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority
            };
            var httpClientHandler = new HttpClientHandler();
            httpClientHandler.ClientCertificates.Add(cert);
            httpClientHandler.ServerCertificateCustomValidationCallback = (message, serverCert, chain, errors) =>
            {
                var validationChain = new X509Chain
                {
                    ChainPolicy = chainPolicy
                };
                // Any TLS error other than a chain error rejects the server. Chain errors from the
                // default check are set aside, and the chain rebuilt under the policy above
                // decides the result.
                return (errors & ~System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) == System.Net.Security.SslPolicyErrors.None
                    && validationChain.Build(serverCert);
            };

            // Disposing the client also disposes the handler, so this connection setup lives only
            // for one Handle call.
            using var httpClient = new HttpClient(httpClientHandler);
            httpClient.BaseAddress = new Uri(sberIdSettings.BaseAddress);
            
            // One compact 32-hex-digit id ties both SberId calls together: it is sent as RqUID on
            // the token call and as x-introspect-rquid on the user-info call.
            var reqUid = Guid.NewGuid().ToString("N");
            var tokensRequest = new HttpRequestMessage(HttpMethod.Post, TokensEndpoint);
            tokensRequest.Headers.Add("Accept", "application/json");
            tokensRequest.Headers.Add("RqUID", reqUid);
            tokensRequest.Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", request.Auth_code },
                { "redirect_uri", sberIdSettings.RedirectUri },
                { "client_id", sberIdSettings.ClientId },
                { "client_secret", sberIdSettings.ClientSecret },
            });
            var tokensResponse = await httpClient.SendAsync(tokensRequest, ct);
            if (!tokensResponse.IsSuccessStatusCode)
            {
                // The body is read only for the log. ThrowSberIdException always throws, so a
                // failed call never reaches token decoding.
                var errorData = await tokensResponse.Content.ReadAsStringAsync(ct);
                _logger.LogWarning($"SberId tokens request failed with status code {tokensResponse.StatusCode}, response data: '{errorData}'.");

                ThrowSberIdException(tokensResponse.StatusCode);
            }

            // The access token is used only for the user-info call. The customer id from the
            // id_token keys both the mediator token and the customer record.
            var (accessToken, customerId) = DecodeTokensResponse(await tokensResponse.Content.ReadAsStringAsync(ct));

            // The mediator token is requested before the profile is fetched, so this call has
            // already run if the user-info request then fails.
            var token = await _mediator.Send(new SberIdGetOrCreateToken.Command()
            {
                CustomerId = customerId,
                PublisherId = request.PublisherId
            }, ct);
            
            var userInfoRequest = new HttpRequestMessage(HttpMethod.Get, UserInfoEndpoint);
            userInfoRequest.Headers.Add("Authorization", "Bearer " + accessToken);
            userInfoRequest.Headers.Add("x-introspect-rquid", reqUid);
            var userInfoResponse = await httpClient.SendAsync(userInfoRequest, ct);
            if (!userInfoResponse.IsSuccessStatusCode)
            {
                var errorData = await userInfoResponse.Content.ReadAsStringAsync(ct);
                _logger.LogWarning($"SberId user info request failed with status code {userInfoResponse.StatusCode}, response data: '{errorData}'.");

                ThrowSberIdException(userInfoResponse.StatusCode);
            }

            // Value<string> gives null for missing fields, and the blank checks below turn that
            // into a null email, empty names or null phone parts.
            var userInfo = JObject.Parse(await userInfoResponse.Content.ReadAsStringAsync(ct));

            var email = userInfo.Value<string>("email");
            var phone = userInfo.Value<string>("phone_number");
            var firstName = userInfo.Value<string>("given_name");
            var lastName = userInfo.Value<string>("family_name");
            var (phoneCode, phoneNumber) = ParsePhoneNumber(phone);
            
            // Values are trimmed. A blank email is stored as null, while blank names become empty
            // strings.
            await _customerManager.UpdateAsync(new CustomerModel()
            {
                PublisherId = request.PublisherId,
                CustomerId = customerId,
                Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim(),
                FirstName = string.IsNullOrWhiteSpace(firstName) ? string.Empty : firstName.Trim(),
                LastName = string.IsNullOrWhiteSpace(lastName) ? string.Empty : lastName.Trim(),
                PhoneCode = phoneCode,
                PhoneNumber = phoneNumber,
            }, request.PublisherId, ct);

            var updateChannelsNoChecksCommand = CreateUpdateChannelsNoChecksCommand(customerId, request.PublisherId, email, phoneCode, phoneNumber);
            // The channel update is skipped when the profile gave neither a non-blank email nor
            // both phone parts.
            if (updateChannelsNoChecksCommand.Channels.Any())
            {
                await _mediator.Send(updateChannelsNoChecksCommand, ct);
            }

            return new ResultElement(token.Token);
        }

        /// <summary>
        /// Always throws. Statuses 400, 401, 403 and 404 get their own exception types, and every
        /// other status, 5xx included, maps to SberIdInternalException.
        /// </summary>
        private static void ThrowSberIdException(System.Net.HttpStatusCode statusCode)
        {
            switch (statusCode)
            {
                case System.Net.HttpStatusCode.BadRequest:
                    throw new SberIdBadRequestException();
                case System.Net.HttpStatusCode.Forbidden:
                    throw new SberIdForbiddenException();
                case System.Net.HttpStatusCode.NotFound:
                    throw new SberIdNotFoundException();
                case System.Net.HttpStatusCode.Unauthorized:
                    throw new SberIdUnauthorizedException();
                default:
                    throw new SberIdInternalException();
            }
        }

        /// <summary>
        /// The id_token is split on '.' and its second segment, the JWT payload, is decoded to read
        /// the sub claim. A missing id_token, or one without a '.', makes this throw.
        /// </summary>
        private static (string accessToken, string customerId) DecodeTokensResponse(string tokensResponse)
        {
            var tokensResponseJObject = JObject.Parse(tokensResponse);
            var accessToken = tokensResponseJObject.Value<string>("access_token");
            var idTokenBase64 = tokensResponseJObject.Value<string>("id_token");
            var idTokenPayloadBase64 = idTokenBase64!.Split('.')[1];
            var idTokenPayload = DecodeBase64Url(idTokenPayloadBase64);
            var userId = JObject.Parse(idTokenPayload)?["sub"]?.ToString();
            return (accessToken, userId);
        }

        /// <summary>
        /// Converts base64url to base64 by mapping '_' to '/' and '-' to '+', then restores padding
        /// from the length. For example, a 22-character segment (22 % 4 = 2) gets '=='. A remainder
        /// of 0 needs no padding; a remainder of 1 is left unpadded.
        /// </summary>
        private static string DecodeBase64Url(string input)
        {
            var base64 = input.Replace('_', '/').Replace('-', '+');
            switch (base64.Length % 4)
            {
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
            }
            var bytes = Convert.FromBase64String(base64);
            return System.Text.Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// Expects a form like '+7 (912) 345-67-89', where the code lies between '+' and '('. With
        /// spaces removed this is '+7(912)345-67-89'; '+' is at 0 and '(' at 2, so code =
        /// Substring(1, 1) = '7'. Stripping '+', '(' and ')' gives '7912345-67-89', and dropping
        /// the code's length leaves '912345-67-89' with hyphens kept. Without a '(', the length is
        /// negative and Substring throws.
        /// </summary>
        private static (string phoneCode, string phoneNumber) ParsePhoneNumber(string? phone)
        {
            if (string.IsNullOrWhiteSpace(phone))
            {
                return (null, null);
            }

            phone = phone.Replace(" ", "");
            var code = phone.Substring(phone.IndexOf('+') + 1, phone.IndexOf('(') - phone.IndexOf('+') - 1);
            var phoneDefinition = phone.Replace("+", "").Replace("(", "").Replace(")", "");
            var number = phoneDefinition.Substring(code.Length, phoneDefinition.Length - code.Length);
            return (code, number);
        }

        /// <summary>
        /// Builds at most one email channel and one SMS channel, trimming the email itself. SMS is
        /// added only when both phone parts are non-blank.
        /// </summary>
        private UpdateChannelsNoChecks.Command CreateUpdateChannelsNoChecksCommand(string customerId, Guid publisherId, string? email, string phoneCode, string phoneNumber)
        {
            var communicationChannels = new List<CommunicationChannel>();
            if (!string.IsNullOrWhiteSpace(email))
            {
                communicationChannels.Add(new CommunicationChannel
                {
                    Type = CustomerCommunicationType.Email,
                    Def = JObject.FromObject(new DefEmail { Email = email.Trim() })
                });
            }
            if (!string.IsNullOrWhiteSpace(phoneCode) && !string.IsNullOrWhiteSpace(phoneNumber))
            {
                communicationChannels.Add(new CommunicationChannel
                {
                    Type = CustomerCommunicationType.Sms,
                    Def = JObject.FromObject(new DefPhone { Code = phoneCode, Number = phoneNumber })
                });
            }
            return new UpdateChannelsNoChecks.Command(publisherId, customerId, communicationChannels);
        }
    }
}
