/*
 * Checks customer cards and properties on the shared host. Cards are stored, paged, registered and
 * confirmed through ICustomerCardManager and its HTTP route. The card number rules of the
 * StoreCardRequest validator are tested, as are properties through IPropertyManager. Platform
 * clients are shown turning failing statuses into exceptions. Requests to the platform are counted
 * from StubServer.Received by routes that hold the customer id. The tests that count them make a
 * new customer id, so the counts see only their own requests.
 */
using System.Net;
using System.Text;
using Core.CustomerProperties;
using Core.Exceptions;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerCardRegistration;
using PublisherBackend.CustomerManagement.CustomerCards;
using PublisherBackend.CustomerManagement.CustomerCards.Models;
using PublisherBackend.CustomerManagement.CustomerProperties;
using PublisherBackend.CustomerManagement.CustomerProperties.Requests;
using PublisherBackend.CustomerManagement.Extensions;
using PublisherBackend.CustomerManagement.Extentions;
using PublisherBackend.Storage.Models;
using Stubs;

namespace PublisherBackend.CustomerManagement.Tests;

[Collection("host")]
public sealed class CardAndPropertyTests(HostFixture host)
{
    private static string NewCustomer() => "c-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Stores a Test card; skip sets SkipPushingToPlatform, and with it set the store sends nothing
    /// to the platform, as the second test shows.
    /// </summary>
    private Task<CardDto> Store(Guid publisherId, string customerId, string number, bool skip = false) =>
        host.Use<ICustomerCardManager, CardDto>(m => m.StoreCustomerCard(new StoreCardRequest
            { CustomerId = customerId, CardNumber = number, CardType = CustomerCardType.Test, SkipPushingToPlatform = skip }, publisherId));

    /// <summary>
    /// Counts recorded requests to this customer's extern-ids route on the platform, one per pushed
    /// card.
    /// </summary>
    private static int Pushes(string customerId) =>
        StubServer.Received.Count(r => r.Route.Contains($"/v3/customers/{customerId}/extern-ids"));

    [Fact]
    public async Task Store_through_the_host_pushes_to_the_platform_and_answers_the_card_or_400()
    {
        var publisherId = Guid.NewGuid();
        var customerId = NewCustomer();
        var client = host.CreateClient();
        // The service route takes a JSON array of the method's arguments in order: the request,
        // then the publisher id. In the $$ raw string only doubled braces interpolate, so the JSON
        // braces stay literal.
        async Task<HttpResponseMessage> Post(string number) => await client.PostAsync("/services/ICustomerCardManager/StoreCustomerCard",
            new StringContent($$"""[{"CustomerId":"{{customerId}}","CardNumber":"{{number}}","CardType":"Test"},"{{publisherId}}"]""",
                Encoding.UTF8, "application/json"));

        var stored = await Post("1234567890123");
        var card = JObject.Parse(await stored.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, stored.StatusCode);
        Assert.Equal(("1234567890123", "Test"), ((string)card["Number"]!, (string)card["Type"]!));
        Assert.Equal(1, Pushes(customerId));

        // Five digits break the Test rule, and the failure comes back as 400 with the validator's
        // message in the body.
        var refused = await Post("12345");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("invalid", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Storing_twice_updates_one_card_and_a_skipped_push_reaches_no_platform()
    {
        var publisherId = Guid.NewGuid();
        var customerId = NewCustomer();
        await Store(publisherId, customerId, "1111111111111");
        // The second store, which skips the push, replaces the number on the one card, and the
        // push count stays at the 1 from the first store.
        await Store(publisherId, customerId, "2222222222222", skip: true);

        var cards = await host.Use<ICustomerCardManager, IReadOnlyCollection<CardDto>>(m => m.FetchCustomerCards(customerId, publisherId));
        Assert.Equal("2222222222222", Assert.Single(cards).Number);
        Assert.Equal(1, Pushes(customerId));
    }

    [Fact]
    public async Task Fetch_page_of_cards_needs_the_customer_and_pages_newest_first()
    {
        var publisherId = Guid.NewGuid();
        var customerId = NewCustomer();
        // The Test card is stored first, then a 12-digit P24 card. Page 1 of size 1 holds the Test
        // card, so the newer P24 card is on page 0.
        await Store(publisherId, customerId, "3333333333333", skip: true);
        await host.Use<ICustomerCardManager, CardDto>(m => m.StoreCustomerCard(new StoreCardRequest
            { CustomerId = customerId, CardNumber = "444444444444", CardType = CustomerCardType.P24, SkipPushingToPlatform = true }, publisherId));

        var page = await host.Use<ICustomerCardManager, Core.Contracts.IPageableReadOnlyCollection<CardDto>>(m =>
            m.FetchCustomerCardPageable(new CardListRequest { CustomerId = customerId, Page = 1, PageCount = 1 }, publisherId));
        Assert.Equal(2u, page.TotalCount);
        Assert.Equal("3333333333333", Assert.Single(page.Items).Number);

        // Without a CustomerId, the page request fails validation with the single message missing.
        var refused = await Assert.ThrowsAsync<ValidationException>(() => host.Use<ICustomerCardManager, object>(async m =>
            await m.FetchCustomerCardPageable(new CardListRequest(), publisherId)));
        Assert.Equal("missing", Assert.Single(refused.Errors).ErrorMessage);
    }

    [Fact]
    public async Task Register_stores_the_provider_card_confirm_keeps_it_and_a_type_without_provider_is_refused()
    {
        var publisherId = Guid.NewGuid();
        var customerId = NewCustomer();
        // Registering a Test card answers OK with a 13-digit number from the registered
        // TestCardRegistrationProvider.
        var registered = await host.Use<ICustomerCardManager, CardContainer>(m => m.RegisterCustomerCard(
            new CardRegistrationRequest { CustomerId = customerId, CardType = CustomerCardType.Test }, publisherId));
        Assert.Equal(RegistrationStatus.OK, registered.Status);
        Assert.Matches("^[0-9]{13}$", registered.Card!.Number);

        var confirmed = await host.Use<ICustomerCardManager, CardDto>(m => m.ConfirmRegisterCustomerCard(
            new CardConfirmationRequest { CustomerId = customerId, CardType = CustomerCardType.Test }, publisherId));
        // Confirming gives back the registered number and leaves a single card, so confirmation
        // adds no second one.
        Assert.Equal(registered.Card.Number, confirmed.Number);
        var cards = await host.Use<ICustomerCardManager, IReadOnlyCollection<CardDto>>(m => m.FetchCustomerCards(customerId, publisherId));
        Assert.Single(cards);

        // P24 throws ArgumentException, while Unspecified fails validation instead.
        await Assert.ThrowsAsync<ArgumentException>(() => host.Use<ICustomerCardManager, CardContainer>(m => m.RegisterCustomerCard(
            new CardRegistrationRequest { CustomerId = customerId, CardType = CustomerCardType.P24 }, publisherId)));
        await Assert.ThrowsAsync<ValidationException>(() => host.Use<ICustomerCardManager, CardContainer>(m => m.RegisterCustomerCard(
            new CardRegistrationRequest { CustomerId = customerId, CardType = CustomerCardType.Unspecified }, publisherId)));
    }

    /// <summary>
    /// The rows show these rules: P24 takes 12 digits; Test takes 13 and not 12; UaEpicentr takes
    /// 16; UaSilpo takes 22 and not 16. Thirteen digits fail for Mono and UaMoyo, and a letter
    /// fails for Nadra. Unspecified gives both missing and notSupported. Messages are made distinct
    /// and joined by spaces, and null means the request is valid.
    /// </summary>
    [Theory]
    [InlineData(CustomerCardType.P24, "123456789012", null)]
    [InlineData(CustomerCardType.Mono, "1234567890123", "invalid")]
    [InlineData(CustomerCardType.Test, "123456789012", "invalid")]
    [InlineData(CustomerCardType.UaEpicentr, "1234567890123456", null)]
    [InlineData(CustomerCardType.UaMoyo, "1234567890123", "invalid")]
    [InlineData(CustomerCardType.UaSilpo, "1234567890123456789012", null)]
    [InlineData(CustomerCardType.UaSilpo, "1234567890123456", "invalid")]
    [InlineData(CustomerCardType.Nadra, "123456789012a", "invalid")]
    [InlineData(CustomerCardType.Unspecified, "1234567890123", "missing notSupported")]
    public async Task Card_number_rules(CustomerCardType type, string number, string? errors)
    {
        // Only the validator runs, so the fixed customer id c stores nothing.
        var result = await host.Use<IValidator<StoreCardRequest>, ValidationResult>(v => v.ValidateAsync(
            new StoreCardRequest { CustomerId = "c", CardNumber = number, CardType = type }));
        Assert.Equal(errors, result.IsValid ? null : string.Join(" ", result.Errors.Select(e => e.ErrorMessage).Distinct()));
    }

    [Fact]
    public async Task Property_is_sent_to_the_platform_and_kept_once_under_its_id_with_the_last_value()
    {
        var publisherId = Guid.NewGuid();
        var customerId = NewCustomer();
        foreach (var value in new[] { "1990-01-01", "2000-02-02" })
            await host.Use<IPropertyManager, bool>(async m => { await m.CreateOrUpdate(
                new CreateRequest { CustomerId = customerId, Key = CustomerPropertyKeys.Birthday, Value = value }, publisherId); return true; });

        var all = await host.Use<IPropertyManager, IReadOnlyCollection<CustomerPropertiesDto>>(m => m.GetAll(customerId, publisherId));
        // The Birthday key is set twice. One property remains, holding the later value, while each
        // call sent its own request to the platform's properties route, two in all.
        Assert.Equal((CustomerPropertyKeys.Birthday, "2000-02-02"), (Assert.Single(all).Key, (string?)all.Single().Value));
        Assert.Equal(2, StubServer.Received.Count(r => r.Route.Contains($"/v3/customers/{customerId}/properties")));
    }

    /// <summary>
    /// A 400 from the platform becomes FluentValidation's ValidationException from the extern-id
    /// service but the DataAnnotations one from the properties sender. A 401, 404 or 503 becomes
    /// the same exception from both.
    /// </summary>
    [Theory]
    [InlineData(400, typeof(ValidationException), typeof(System.ComponentModel.DataAnnotations.ValidationException))]
    [InlineData(401, typeof(PublisherUnauthorizedException), typeof(PublisherUnauthorizedException))]
    [InlineData(404, typeof(NotFoundException), typeof(NotFoundException))]
    [InlineData(503, typeof(HttpRequestException), typeof(HttpRequestException))]
    public async Task Platform_failing_statuses_become_exceptions(int status, Type externIdError, Type propertiesError)
    {
        // Builds a separate factory from the host, disposed at the end, in which both platform
        // clients get a handler that answers the given status. ConfigureTestServices runs after
        // the app's own registrations, so this handler is the primary one the clients use.
        await using var factory = host.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
        {
            foreach (var name in new[] { "PlatformCustomerPropertiesSender", "PlatformCustomerExternIdService" })
                s.AddHttpClient(name).ConfigurePrimaryHttpMessageHandler(() => new Reply((HttpStatusCode)status));
        }));
        using var scope = factory.Services.CreateScope();
        var publisherId = Guid.NewGuid();
        await Assert.ThrowsAsync(externIdError, () => scope.ServiceProvider.GetRequiredService<IPlatformCustomerExternIdService>()
            .StoreExternId(publisherId, "c", "1234567890123", CustomerCardType.Test));
        await Assert.ThrowsAsync(propertiesError, () => scope.ServiceProvider.GetRequiredService<IPlatformCustomerPropertiesSender>()
            .CreateOrUpdate(publisherId, "c", CustomerPropertyKeys.Gender));
    }

    [Fact]
    public void Public_helpers_give_the_url_without_query_and_a_validation_exception()
    {
        var request = new DefaultHttpContext().Request;
        (request.Scheme, request.Host, request.PathBase, request.Path, request.QueryString) =
            ("https", new HostString("example.com:8443"), "/base", "/cards/1", new QueryString("?a=1"));
        // Port, path base and path join in the display URL, and the ?a=1 query is dropped.
        Assert.Equal("https://example.com:8443/base/cards/1", request.GetDisplayUrlWithoutQuery());

        var failure = new ValidationFailure("CardNumber", "invalid");
        // ToException puts the text into Message and keeps the very same failure object as its one
        // error.
        var exception = failure.ToException("bad card");
        Assert.Equal("bad card", exception.Message);
        Assert.Same(failure, Assert.Single(exception.Errors));
    }

    /// <summary>
    /// Answers every request with the given status and an empty JSON object, ignoring what was
    /// sent.
    /// </summary>
    private sealed class Reply(HttpStatusCode status) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent("{}") });
    }
}
