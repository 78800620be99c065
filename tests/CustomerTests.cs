/*
 * Integration tests that drive customer management through one shared host fixture, either over
 * HTTP with its test client or by resolving services in a fresh scope through host.Use and
 * host.Send. Each test creates its own publisher Guid and customer ids, so rows and captured calls
 * from other tests in the collection never match its filters. Seed writes source options with
 * their campaigns straight to the database, and Reg reads a registration back with its related
 * rows. Records and Posted read what the stubs captured: payloads kept by StubRecords and bodies
 * received by StubServer. The rollback test swaps the events HTTP client's handler for Answer so
 * that chosen calls fail.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Core.Exceptions;
using Core.RabbitMqTransport;
using Core.RedisStorage;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.AccrualManagement.Contracts;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerManagement.CampaignPermissioning;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.CustomerManagement.Customers;
using PublisherBackend.CustomerManagement.Registration;
using PublisherBackend.CustomerManagement.SberId.Exceptions;
using PublisherBackend.CustomerManagement.UtmSourcing;
using PublisherBackend.IntegrationEvents;
using PublisherBackend.Model;
using PublisherBackend.Model.Enums;
using PublisherBackend.PlatformSending.Contracts;
using PublisherBackend.Scenarios.Events;
using PublisherBackend.Storage.Models;
using PublisherBackend.TokenRetriever.Contracts;
using StackExchange.Redis;
using Stubs;
using C = PublisherBackend.CustomerManagement.Contracts;
using Permission = PublisherBackend.Platform.Contracts.Campaign.CustomerCampaignPermission;

namespace PublisherBackend.CustomerManagement.Tests;

/// <summary>
/// xUnit gives every class in the "host" collection the same HostFixture instance and does not run
/// those classes in parallel with each other.
/// </summary>
[Collection("host")]
public sealed class CustomerTests(HostFixture host)
{
    [Fact]
    public async Task Register_through_the_host_stores_the_registration_grants_the_bonus_and_tells_the_others()
    {
        var (pub, c) = (Guid.NewGuid(), Id());
        // The vk option carries a 100 RUB welcome bonus and two campaigns, "allowed" (IsDenied
        // false) and "denied" (IsDenied true); registration is expected to publish one permission
        // request for each.
        var option = await Seed(new() { PublisherId = pub, UtmSource = "vk", WelcomeBonusAmount = 100, WelcomeBonusCurrency = "RUB" },
            ("allowed", false, null), ("denied", true, null));
        // A catch-all option with no UTM fields; the vk option must still win because its set
        // source matches the request.
        await Seed(new() { PublisherId = pub });

        // The body is a JSON array of the method's arguments, and the route names the interface
        // and the method; here the request is the only argument.
        var response = await host.CreateClient().PostAsJsonAsync("/services/ICustomerRegistrationManager/TryRegisterCustomer", new object[]
        {
            new
            {
                PublisherId = pub, CustomerId = c, Environment = "prod", ExternalId = "e1", ExternalPlatform = "vk", RedirectId = "r1",
                QueryParameters = new Dictionary<string, string> { ["a"] = "1" }, PhoneHash = new { Type = "md5", Value = "h" },
                UtmOptions = new { Source = "vk", Wmid = "w1" }
            }
        });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var reg = await Reg(pub, c);
        // Expected as the uppercase hex MD5 of the environment followed by the customer id, for
        // example the UTF-8 bytes of "prod" + c.
        Assert.Equal(Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("prod" + c))), reg.GalnotoId);
        Assert.Equal(option.Id, reg.CustomerSourceOptionId);
        // The request's Wmid is expected to be stored as UtmOptions.Webmaster.
        Assert.Equal(("vk", "w1"), (reg.UtmOptions!.Source, reg.UtmOptions.Webmaster));
        // RedirectId ends up in AdditionalInformation, the query parameters are stored as a JSON
        // string, and the phone hash value is kept as sent.
        Assert.Equal(("r1", "1", "h"), (reg.AdditionalInformation!["RedirectId"]!.ToString(),
            JObject.Parse(reg.QueryParameters!)["a"]!.ToString(), reg.PhoneHash!.Value));
        Assert.Equal("e1", Assert.Single(reg.CustomerExternalIds).ExternalId);
        // A single CustomerRegistered operation, then the bonus income event before
        // CustomerCreated, in that order.
        Assert.Equal(["CustomerRegistered"], Posted("/v4/operations", c));
        Assert.Equal(["CustomerBonusesIncome", "CustomerCreated"], Posted("/v4/events", c));
        var accrual = Records<AccrualCreationRequest>().Single(a => a.CustomerId == c);
        Assert.Equal((100L, "RUB", "WelcomeBonus"), (accrual.Amount, accrual.Currency, accrual.Code));
        // Sorting by code keeps the check independent of publish order; IsDenied false maps to
        // Allow and true maps to Deny.
        Assert.Equal([("allowed", Permission.Allow), ("denied", Permission.Deny)], Records<CampaignPermissionRequest>()
            .Where(p => p.CustomerId == c).Select(p => (p.CampaignCode, p.Permission)).OrderBy(p => p.CampaignCode));
        Assert.Equal("vk", Records<CustomerRegisteredEvent>().Single(e => e.CustomerId == c).UtmOptions.Source);
    }

    [Fact]
    public async Task Register_of_a_known_customer_updates_it_and_records_only_short_external_ids()
    {
        var (pub, c) = (Guid.NewGuid(), Id());
        // The first registration sets the values that the later calls for the same customer must
        // either replace or keep.
        await Register(new() { PublisherId = pub, CustomerId = c, FirstName = "A", PayrollDestination = "p1", ExternalId = "e1", ExternalPlatform = "x" });
        // Same customer again, so the stored row is updated; the whitespace-only
        // PayrollDestination must not replace "p1".
        await Register(new() { PublisherId = pub, CustomerId = c, FirstName = "B", LastName = "L", ConsumerId = "k", PayrollDestination = " ", ExternalId = "e2", ExternalPlatform = "x" });
        // An external id of 101 characters, which the assertions below expect to be left out.
        await Register(new() { PublisherId = pub, CustomerId = c, ExternalId = new string('e', 101), ExternalPlatform = "x" });

        var reg = await Reg(pub, c);
        // Null or blank values leave earlier ones in place: the third call sends no names, so "B"
        // and "L" remain, and the blank payroll from the second call leaves "p1".
        Assert.Equal(("B", "L", "k", "p1"), (reg.FirstName, reg.LastName, reg.ConsumerId, reg.PayrollDestination));
        Assert.Equal(["e1", "e2"], reg.CustomerExternalIds.Select(e => e.ExternalId).Order());
        // Only the first registration posts the CustomerRegistered operation; the two calls that
        // update the customer post none.
        Assert.Single(Posted("/v4/operations", c));
    }

    [Fact]
    public async Task Register_rolls_back_and_posts_RollbackRegistration_when_the_operations_call_or_a_later_step_fails()
    {
        // seen collects the path followed by the body of every request that passes through the
        // replaced handler.
        var (pub, c, seen) = (Guid.NewGuid(), Id(), new ConcurrentQueue<string>());
        // The derived host replaces only the primary handler of the events HTTP client; await
        // using disposes it when the test ends.
        await using var failing = host.WithWebHostBuilder(b => b.ConfigureTestServices(s => s
            .AddHttpClient(EventHttpClientExtensions.ClientName).ConfigurePrimaryHttpMessageHandler(() => new Answer(seen))));
        // A scope is needed to resolve the registration manager from the derived host.
        using var scope = failing.Services.CreateScope();

        // Answer returns 500 for /v4/operations, and the test expects that to surface as
        // OperationNotExecutedException.
        await Assert.ThrowsAsync<OperationNotExecutedException>(() => scope.ServiceProvider
            .GetRequiredService<ICustomerRegistrationManager>().TryRegisterCustomer(new() { PublisherId = pub, CustomerId = c, ExternalId = "e", ExternalPlatform = "x" }));

        // Nothing is left in the database for the customer; Reg returns null here despite its
        // non-nullable return type.
        Assert.Null(await Reg(pub, c));
        Assert.Contains(seen, s => s.StartsWith("/v4/events") && s.Contains("RollbackRegistration") && s.Contains(c));

        // A step after the commit fails: its own error comes out, and the rollback event is posted all the same.
        var later = Id();
        // With afterCommit set, the operations call succeeds and Answer throws only when a body
        // mentions CustomerCreated.
        await using var failingLater = host.WithWebHostBuilder(b => b.ConfigureTestServices(s => s
            .AddHttpClient(EventHttpClientExtensions.ClientName).ConfigurePrimaryHttpMessageHandler(() => new Answer(seen, afterCommit: true))));
        using var laterScope = failingLater.Services.CreateScope();
        // The handler's own HttpRequestException reaches the caller unchanged, not wrapped in
        // OperationNotExecutedException.
        await Assert.ThrowsAsync<HttpRequestException>(() => laterScope.ServiceProvider
            .GetRequiredService<ICustomerRegistrationManager>().TryRegisterCustomer(new() { PublisherId = pub, CustomerId = later }));
        // The registration was committed before the failing step, so its row remains.
        Assert.NotNull(await Reg(pub, later));
        Assert.Contains(seen, s => s.StartsWith("/v4/events") && s.Contains("RollbackRegistration") && s.Contains(later));
    }

    [Fact]
    public async Task Register_grants_no_welcome_bonus_of_zero()
    {
        var (pub, c) = (Guid.NewGuid(), Id());
        // The only option for this publisher has a bonus amount of 0.
        await Seed(new() { PublisherId = pub, WelcomeBonusAmount = 0, WelcomeBonusCurrency = "RUB" });
        await Register(new() { PublisherId = pub, CustomerId = c });

        // The zero-bonus option is still assigned to the registration.
        Assert.NotNull((await Reg(pub, c)).CustomerSourceOptionId);
        Assert.DoesNotContain(Records<AccrualCreationRequest>(), a => a.CustomerId == c);
        // No CustomerBonusesIncome event either, only CustomerCreated.
        Assert.Equal(["CustomerCreated"], Posted("/v4/events", c));
    }

    [Fact]
    public async Task Source_option_is_the_best_scoring_live_option_whose_set_fields_all_match()
    {
        var pub = Guid.NewGuid();
        // The catch-all option with no UTM fields, used when no more specific live option matches.
        var any = await Seed(new() { PublisherId = pub });
        var vk = await Seed(new() { PublisherId = pub, UtmSource = "vk" });
        var spring = await Seed(new() { PublisherId = pub, UtmSource = "vk", UtmCampaign = "spring" });
        var ok = await Seed(new() { PublisherId = pub, UtmSource = "ok" });
        // This option would match three fields of the first query, but it finished yesterday, so
        // it must be skipped.
        await Seed(new() { PublisherId = pub, UtmSource = "vk", UtmCampaign = "spring", UtmPromo = "p", FinishedAt = DateTime.UtcNow.AddDays(-1) });
        // Soft-deleted, so the query with SourceReg "r" cannot pick it.
        await Seed(new() { PublisherId = pub, UtmSource = "vk", UtmSourceReg = "r", DeletedAt = DateTime.UtcNow });
        // Starts tomorrow, so it is not live yet and a query for "fb" falls back to the catch-all
        // option.
        await Seed(new() { PublisherId = pub, UtmSource = "fb", StartedAt = DateTime.UtcNow.AddDays(1) });
        // Resolves the retriever in a scope and returns the chosen option's id, or null when none
        // is returned; the null-forgiving operator lets Get(null) pass a null UTM.
        Task<Guid?> Get(UtmOptions? utm) => host.Use<ICustomerSourceRetriever, Guid?>(async r => (await r.Get(utm!, pub))?.Id);

        // spring matches two set fields and beats vk (one field) and any (none), because the
        // three-field match has already finished.
        Assert.Equal(spring.Id, await Get(new() { Source = "vk", Campaign = "spring", Promo = "p" }));
        // spring is not eligible because its Campaign is set and the query has none; among the
        // rest, vk matches its only set field.
        Assert.Equal(vk.Id, await Get(new() { Source = "vk", SourceReg = "r" }));
        Assert.Equal(ok.Id, await Get(new() { Source = "ok" }));
        // The only "fb" option has not started, so any, with no set fields, is chosen.
        Assert.Equal(any.Id, await Get(new() { Source = "fb" }));
        // A null UTM can only match the option that has no set fields.
        Assert.Equal(any.Id, await Get(null));
    }

    [Fact]
    public async Task Source_option_of_a_registered_customer_is_its_own_while_not_deleted()
    {
        var (pub, c) = (Guid.NewGuid(), Id());
        var vk = await Seed(new() { PublisherId = pub, UtmSource = "vk" });
        var ok = await Seed(new() { PublisherId = pub, UtmSource = "ok" });
        // Registering with source vk records the vk option as the customer's own.
        await Register(new() { PublisherId = pub, CustomerId = c, UtmOptions = new() { Source = "vk" } });
        // Each call passes an explicit UTM of "ok", so an answer of vk shows that the customer's
        // own option took precedence.
        Task<Guid?> For(string customer) => host.Use<ICustomerSourceRetriever, Guid?>(async r =>
            (await r.GetForCustomerAndExplicitUtmOptions(customer, pub, new UtmOptions { Source = "ok" }))?.Id);

        Assert.Equal(vk.Id, await For(c));
        // An unknown customer has no own option, so the explicit UTM decides.
        Assert.Equal(ok.Id, await For("nobody"));
        // Soft-deletes the vk option to show that a deleted own option is no longer used.
        await host.Db(async db =>
        {
            (await db.CustomerSourceOptions.FindAsync(vk.Id))!.DeletedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        });
        Assert.Equal(ok.Id, await For(c));
    }

    [Fact]
    public async Task Campaign_permissions_come_from_the_source_option_are_cached_and_filter_campaigns()
    {
        var (pub, c) = (Guid.NewGuid(), Id());
        // Campaign "a" is allowed and not available to all; "d" is denied and available to all.
        var option = await Seed(new() { PublisherId = pub, UtmSource = "vk" }, ("a", false, false), ("d", true, true));
        var utm = new UtmOptions { Source = "vk" };

        var permissions = await host.Use<ICampaignPermissionFilter, CampaignPermissions>(f => f.GetAsync(c, utm, pub));

        Assert.Equal(["a"], permissions.AllowedCampaignCodes);
        Assert.Equal(["d"], permissions.DeniedCampaignCodes);
        // Expected cache key: the prefix, then the lowercase hex SHA-256 of the customer id, the
        // Newtonsoft JSON of the UTM options and the publisher id concatenated in that order.
        var key = "CustomerCampaignPermission:" + Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes($"{c}{JsonConvert.SerializeObject(utm)}{pub}"))).ToLowerInvariant();
        // Reading the key from Redis shows that GetAsync stored its result there.
        var cached = await host.Use<IRedisDatabaseProvider, RedisValue>(p => p.GetDatabase().StringGetAsync(key));
        Assert.Equal(["a"], JsonConvert.DeserializeObject<CampaignPermissions>(cached.ToString())!.AllowedCampaignCodes);

        // The candidates are a and d from the option, plus x (not available to all) and all
        // (available to all).
        var campaigns = option.CustomerSourceOptionCampaigns.Select(x => x.Campaign)
            .Append(new() { Id = Guid.NewGuid(), Code = "x", IsAvailableForAll = false })
            .Append(new() { Id = Guid.NewGuid(), Code = "all", IsAvailableForAll = true });
        var filtered = await host.Use<ICampaignPermissionFilter, IReadOnlyCollection<Campaign>>(f => f.FilterCampaigns(campaigns, c, pub, utm));
        // a stays because it is allowed, d goes because it is denied even though it is available
        // to all, x goes because it is neither allowed nor available to all, and all stays; the
        // input order is kept.
        Assert.Equal(["a", "all"], filtered.Select(x => x.Code));

        // The customer's own campaigns (the permissions its registration published) come before the source option's.
        var (own, tg) = (Id(), await Seed(new() { PublisherId = pub, UtmSource = "tg" }, ("d", false, false)));
        // This registration publishes the customer's own Allow for "d".
        await Register(new() { PublisherId = pub, CustomerId = own, UtmOptions = new() { Source = "tg" } });
        // Deleting tg means the "d" Allow can only come from the customer's own permissions and
        // not from the tg option.
        await host.Db(async db =>
        {
            (await db.CustomerSourceOptions.FindAsync(tg.Id))!.DeletedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        });
        // A new customer id also means a new cache key, so the earlier cached result is not
        // reused.
        var mine = await host.Use<ICampaignPermissionFilter, CampaignPermissions>(f => f.GetAsync(own, utm, pub));
        // a still comes from the vk option, while the customer's own Allow for d replaces the vk
        // option's Deny, which leaves no denied codes.
        Assert.Equal(["a", "d"], mine.AllowedCampaignCodes.Order());
        Assert.Empty(mine.DeniedCampaignCodes);

        // Of two customer campaigns with one code, the one started last decides the filter.
        await host.Services.GetRequiredService<IBusPublisher<CampaignPermissionRequest>>().Publish(new(pub)
            { CustomerId = own, CampaignCode = "d", Permission = Permission.Deny, StartedAt = DateTime.UtcNow });
        filtered = await host.Use<ICampaignPermissionFilter, IReadOnlyCollection<Campaign>>(f => f.FilterCampaigns(campaigns, own, pub, utm));
        // The newer Deny wins, so d is dropped again.
        Assert.Equal(["a", "all"], filtered.Select(x => x.Code));
    }

    [Fact]
    public async Task UpdateAsync_updates_the_profile_merges_information_and_adds_a_marketplace_email()
    {
        var (pub, c) = (Guid.NewGuid(), Id());
        await Register(new() { PublisherId = pub, CustomerId = c, RedirectId = "r1" });

        // The key "redirectId" differs only in case from the stored "RedirectId".
        await Update(pub, new() { CustomerId = c, FirstName = "Ann", LastName = "Lee", Email = "ann@x.io", PhoneCode = "7", PhoneNumber = "9001234567",
            AdditionalInformation = new() { ["redirectId"] = "r2", ["city"] = "Oslo" }, MarketplaceEmail = "m@x.io" });

        var reg = await Reg(pub, c);
        Assert.Equal(("Ann", "Lee", "ann@x.io", "7", "9001234567"), (reg.FirstName, reg.LastName, reg.Email, reg.PhoneCode, reg.PhoneNumber));
        // The merge matched the key case-insensitively: the stored key keeps its casing
        // "RedirectId" and takes the value r2, and "city" is added.
        Assert.Equal(JObject.Parse("""{"RedirectId":"r2","city":"Oslo"}"""), reg.AdditionalInformation, JToken.EqualityComparer);
        // The marketplace email becomes its own row, not a field of the registration.
        Assert.Equal("m@x.io", Assert.Single(reg.MarketplacesEmails).Email);
    }

    [Fact]
    public async Task UpdateAsync_refuses_a_duplicate_marketplace_email_an_invalid_model_and_an_unknown_customer()
    {
        var (pub, c) = (Guid.NewGuid(), Id());
        await Register(new() { PublisherId = pub, CustomerId = c });
        // The first marketplace email is accepted, so the next identical one is a duplicate.
        await Update(pub, new() { CustomerId = c, MarketplaceEmail = "m@x.io" });

        var duplicate = await Assert.ThrowsAsync<FluentValidation.ValidationException>(() => Update(pub, new() { CustomerId = c, MarketplaceEmail = "m@x.io" }));
        // The duplicate produces exactly one validation error, with the message "duplicate".
        Assert.Equal("duplicate", Assert.Single(duplicate.Errors).ErrorMessage);
        await Assert.ThrowsAsync<FluentValidation.ValidationException>(() => Update(pub, new() { CustomerId = c, Email = "not-an-email" }));
        await Assert.ThrowsAsync<NotFoundException>(() => Update(pub, new() { CustomerId = "nobody" }));
    }

    [Fact]
    public async Task UpdateCustomer_commands_set_contacts_and_the_phone()
    {
        var (pub, c) = (Guid.NewGuid(), Id());
        await Register(new() { PublisherId = pub, CustomerId = c });

        // Positional arguments: publisher, customer, phone code, phone number, email.
        await host.Send(new C.UpdateCustomer.Command(pub, c, "7", "9001", "a@x.io"));
        // The phone-only command replaces code and number and leaves the email from the previous
        // command.
        await host.Send(new C.UpdateCustomer.Phone.Command(pub, c, "44", "2020"));

        var reg = await Reg(pub, c);
        Assert.Equal(("44", "2020", "a@x.io"), (reg.PhoneCode, reg.PhoneNumber, reg.Email));
    }

    [Fact]
    public async Task Reads_answer_the_registration_and_whether_customers_exist()
    {
        var (pub, c1, c2) = (Guid.NewGuid(), Id(), Id());
        await Register(new() { PublisherId = pub, CustomerId = c1, FirstName = "A" });
        await Register(new() { PublisherId = pub, CustomerId = c2 });

        var registration = await host.Send(new C.Customer.GetRegistration.Query(pub, c1));
        Assert.Equal((c1, "A"), (registration!.CustomerId, registration.FirstName));
        Assert.Null(await host.Send(new C.Customer.GetRegistration.Query(pub, "nobody")));
        Assert.True((await host.Send(new C.Customer.CheckIfCustomerExist.Query(pub, c1))).Exists);
        // Existence is checked per publisher, so the same customer id under another publisher does
        // not exist.
        Assert.False((await host.Send(new C.Customer.CheckIfCustomerExist.Query(Guid.NewGuid(), c1))).Exists);
        Assert.True(await host.Send(new C.CheckCustomersExist.Query(pub, [c1, c2])));
        // The batch check is true only when every listed id exists; one unknown id makes it false.
        Assert.False(await host.Send(new C.CheckCustomersExist.Query(pub, [c1, "nobody"])));
        // Unlike GetRegistration, which returns null, the mailing query throws for an unknown
        // customer.
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new C.Customer.GetIsCustomerAgreeToMailing.Query(pub, "nobody")));
    }

    /// <summary>
    /// null means the flag is never written; "false" is a JSON boolean; "\"no\"" is a JSON string.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData("false", false)]
    [InlineData("\"no\"", true)]
    public async Task Mailing_agreement_is_yes_unless_a_boolean_says_otherwise(string? value, bool expected)
    {
        var (pub, c) = (Guid.NewGuid(), Id());
        await Register(new() { PublisherId = pub, CustomerId = c });
        if (value != null)
            await Update(pub, new() { CustomerId = c, AdditionalInformation = JObject.Parse($"{{\"isAgreeToMailing\":{value}}}") });

        Assert.Equal(expected, (await host.Send(new C.Customer.GetIsCustomerAgreeToMailing.Query(pub, c))).IsAgreeToMailing);
    }

    [Fact]
    public async Task DeleteCustomers_marks_registrations_deleted_and_drops_tokens_and_channels()
    {
        var (pub, c1, c2) = (Guid.NewGuid(), Id(), Id());
        await Register(new() { PublisherId = pub, CustomerId = c1 });
        await Register(new() { PublisherId = pub, CustomerId = c2 });
        // Stub stores keyed by (publisher, customer), filled by hand so that the delete can be
        // seen removing entries.
        var tokens = host.Services.GetRequiredService<TokenStore>().Tokens;
        var channels = host.Services.GetRequiredService<CommunicationStore>().Channels;
        tokens[(pub, c1)] = "t";
        channels[(pub, c1)] = [];

        // The unknown id "nobody" is in the list, and the command is expected to complete without
        // error.
        await host.Send(new C.DeleteCustomers.Command(pub, [c1, "nobody"]));

        // The row is kept and marked with DeletedAt, not removed.
        Assert.NotNull((await Reg(pub, c1)).DeletedAt);
        Assert.Null((await Reg(pub, c2)).DeletedAt);
        Assert.False(tokens.ContainsKey((pub, c1)) || channels.ContainsKey((pub, c1)));
        // A registration with DeletedAt set no longer counts as existing.
        Assert.False((await host.Send(new C.Customer.CheckIfCustomerExist.Query(pub, c1))).Exists);
    }

    [Fact]
    public async Task DeleteCustomers_through_the_host_refuses_a_missing_publisher_and_ids()
    {
        // The route is /requests/ followed by the command's full type name; an empty Guid and an
        // empty id list should each fail validation.
        var response = await host.CreateClient().PostAsJsonAsync("/requests/PublisherBackend.CustomerManagement.Contracts.DeleteCustomers.Command",
            new { PublisherId = Guid.Empty, CustomersIds = Array.Empty<string>() });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var failures = JArray.Parse(await response.Content.ReadAsStringAsync());
        // The 400 body is a JSON array of failures; sorting their property names makes the check
        // independent of their order.
        Assert.Equal(["CustomersIds", "PublisherId"], failures.Select(f => f["PropertyName"]!.ToString()).Order());
    }

    [Fact]
    public async Task SberId_sign_in_updates_the_profile_with_the_parsed_phone_and_sets_the_channels()
    {
        var (pub, code) = (Guid.NewGuid(), Id());
        await Register(new() { PublisherId = pub, CustomerId = code });
        // Stub SberId data for this code: an email with surrounding spaces and a formatted phone
        // number.
        host.Data(d => d["sberIdUsers"]![code] = new JObject { ["email"] = " ann@x.io ", ["phone_number"] = "+7 (999) 123-45-67", ["given_name"] = "Ann", ["family_name"] = "Lee" });

        var result = await host.Send(new C.SberId.RegisterCustomer.Command(pub, code));

        // The returned token is the one placed in the token store for this publisher and customer.
        Assert.Equal(host.Services.GetRequiredService<TokenStore>().Tokens[(pub, code)], result.Token);
        var reg = await Reg(pub, code);
        // The email is trimmed, and "+7 (999) 123-45-67" is split into code "7" and number
        // "999123-45-67": the plus, spaces and parentheses go, but the hyphens stay.
        Assert.Equal(("ann@x.io", "Ann", "Lee", "7", "999123-45-67"), (reg.Email, reg.FirstName, reg.LastName, reg.PhoneCode, reg.PhoneNumber));
        var channels = host.Services.GetRequiredService<CommunicationStore>().Channels[(pub, code)];
        // Both an Email channel and an Sms channel are stored, holding the same cleaned values.
        Assert.Equal("ann@x.io", channels.Single(x => x.Type == CustomerCommunicationType.Email).Def["Email"]!.ToString());
        var phone = channels.Single(x => x.Type == CustomerCommunicationType.Sms).Def;
        Assert.Equal(("7", "999123-45-67"), (phone["Code"]!.ToString(), phone["Number"]!.ToString()));
    }

    [Fact]
    public async Task SberId_sign_in_with_an_empty_code_is_refused_as_a_bad_request() =>
        Assert.Equal(HttpStatusCode.BadRequest, (await host.CreateClient().PostAsJsonAsync("/requests/PublisherBackend.CustomerManagement.Contracts.SberId.RegisterCustomer.Command",
            new { PublisherId = Guid.NewGuid(), Auth_code = "" })).StatusCode);

    [Fact]
    public async Task Password_from_a_customer_id_is_strong_and_the_same_for_the_same_id()
    {
        // Ids of different lengths and shapes, including a 32-character hex id.
        foreach (var id in new[] { "1", "customer-42", Id() })
        {
            var password = (await host.Send(new C.PelvoTo.GeneratePasswordFromCustomerId.Command(id))).Password;
            // At least one uppercase letter, one lowercase letter and one digit, and at least 8
            // characters.
            Assert.Matches("^(?=.*[A-Z])(?=.*[a-z])(?=.*[0-9]).{8,}$", password);
            // A second call with the same id must return the same password.
            Assert.Equal(password, (await host.Send(new C.PelvoTo.GeneratePasswordFromCustomerId.Command(id))).Password);
        }
    }

    /// <summary>
    /// 32 lowercase hex characters with no hyphens.
    /// </summary>
    private static string Id() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// host.Use needs a result type, so the lambda returns a throwaway 0.
    /// </summary>
    private Task Register(RegistrationRequest request) =>
        host.Use<ICustomerRegistrationManager, int>(async m => { await m.TryRegisterCustomer(request); return 0; });

    private Task<CustomerModel> Update(Guid pub, CustomerModel model) => host.Use<ICustomerManager, CustomerModel>(m => m.UpdateAsync(model, pub));

    /// <summary>
    /// Gives the option a new id and, for each tuple, adds a link row with IsDenied set to Denied
    /// and a new campaign of the same publisher with IsAvailableForAll set to ForAll, then saves
    /// the whole graph in one call. It returns the same instance so callers can read Id and the
    /// campaigns.
    /// </summary>
    private async Task<CustomerSourceOption> Seed(CustomerSourceOption option, params (string Code, bool Denied, bool? ForAll)[] campaigns)
    {
        option.Id = Guid.NewGuid();
        foreach (var (code, denied, forAll) in campaigns)
            option.CustomerSourceOptionCampaigns.Add(new() { Id = Guid.NewGuid(), IsDenied = denied,
                Campaign = new() { Id = Guid.NewGuid(), PublisherId = option.PublisherId, Code = code, IsAvailableForAll = forAll } });
        await host.Db(db => { db.Add(option); return db.SaveChangesAsync(); });
        return option;
    }

    private async Task<CustomerRegistration> Reg(Guid pub, string customerId)
    {
        CustomerRegistration? found = null;
        // Loads the UTM options, external ids and marketplace emails along with the row;
        // SingleOrDefaultAsync yields null when no registration exists.
        await host.Db(async db => found = await db.CustomerRegistrations.Include(x => x.UtmOptions).Include(x => x.CustomerExternalIds)
            .Include(x => x.MarketplacesEmails).SingleOrDefaultAsync(x => x.PublisherId == pub && x.CustomerId == customerId));
        return found!;
    }

    /// <summary>
    /// Every captured payload of type T, across all tests; callers filter by customer id.
    /// </summary>
    private IEnumerable<T> Records<T>() => host.Services.GetRequiredService<StubRecords>().Items.Select(i => i.Payload).OfType<T>();

    /// <summary>
    /// StubServer.Received is static, so the method keeps only POSTs to the route whose body
    /// contains the customer id and returns each body's Type field.
    /// </summary>
    private static string[] Posted(string route, string customerId) => StubServer.Received
        .Where(r => r.Route == "POST " + route && ((string)r.Payload!).Contains(customerId))
        .Select(r => JObject.Parse((string)r.Payload!)["Type"]!.ToString()).ToArray();

    // Fails the operations call, or (afterCommit) the CustomerCreated event.
    private sealed class Answer(ConcurrentQueue<string> seen, bool afterCommit = false) : HttpMessageHandler
    {
        /// <summary>
        /// Records the path plus the body in seen, throws when afterCommit is set and the body
        /// mentions CustomerCreated, answers 500 for /v4/operations when afterCommit is not set,
        /// and answers 200 for everything else.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var sent = request.RequestUri!.AbsolutePath + await request.Content!.ReadAsStringAsync(ct);
            seen.Enqueue(sent);
            if (afterCommit && sent.Contains("CustomerCreated"))
                throw new HttpRequestException("events down");
            return new(!afterCommit && request.RequestUri.AbsolutePath == "/v4/operations" ? HttpStatusCode.InternalServerError : HttpStatusCode.OK);
        }
    }
}
