using System.Net;
using System.Net.Http.Json;
using Core.Contracts;
using Core.Contracts.Http;
using Core.CustomerProperties.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.Model.Enums;
using PublisherBackend.CustomerManagement.ExternalMapping;
using PublisherBackend.CustomerManagement.Retrievement;
using PublisherBackend.CustomerManagement.Retrievement.Default;
using PublisherBackend.CustomerManagement.Retrievement.TalleZo;
using PublisherBackend.CustomerManagement.Retriever;
using PublisherBackend.Storage.Models;
using PublisherBackend.Storage.Models.CustomerProperties.Tags;
using Tags = PublisherBackend.Storage.Models.Tag;
using Row = PublisherBackend.CustomerManagement.Retrievement.Default.Customer;

namespace PublisherBackend.CustomerManagement.Tests;

static class T6
{
    /// <summary>
    /// Midnight UTC of the given day of one fixed month, so the tests can order and compare days by
    /// number.
    /// </summary>
    public static DateTime D(int day) => new(2024, 1, day, 0, 0, 0, DateTimeKind.Utc);
    public static CustomerRegistration Reg(Guid p, string id, int day = 1) =>
        new() { Id = Guid.NewGuid(), PublisherId = p, CustomerId = id, CreatedAt = D(day), UpdatedAt = D(day) };
    public static Storage.Models.CustomerBalance Bal(Guid p, string c, string cur, long v, long storno = 0) =>
        new() { PublisherId = p, CustomerId = c, Currency = cur, Value = v, Storno = storno, CreatedAt = D(1), UpdatedAt = D(1) };
    public static DbAccrual Acc(Guid p, string c, string cur, long v, DateTime? exp = null) =>
        new() { Id = Guid.NewGuid(), PublisherId = p, CustomerId = c, Currency = cur, Amount = v, ExpiredAt = exp, CreatedAt = D(1) };
    public static CustomerCard Card(Guid p, string c) => new() { PublisherId = p, CustomerId = c, Type = CustomerCardType.Test, CreatedAt = D(1), UpdatedAt = D(1) };
    /// <summary>
    /// Returns a VIP tag and the customer's link to it, of type lvl at level 1, as an array that
    /// Seed flattens. The type and level match the TagTitle in the list test.
    /// </summary>
    public static object[] Tag(Guid p, string c)
    {
        var tag = new Tags.Tag { Id = Guid.NewGuid(), PublisherId = p, Name = "VIP", CreatedBy = "a", UpdatedBy = "a", CreatedAt = D(1), UpdatedAt = D(1) };
        return [tag, new Tags.CustomerTag { Id = Guid.NewGuid(), PublisherId = p, CustomerId = c, TagId = tag.Id, Type = "lvl", Level = 1, CreatedBy = "a", CreatedAt = D(1) }];
    }
    // Stores the entities (arrays of them flattened).
    public static Task Seed(HostFixture host, params object[] entities) => host.Db(db =>
    {
        // Any IEnumerable<object> is flattened one level. This includes the Scans built by Select,
        // since IEnumerable<Scan> converts by covariance. Everything then saves in one
        // SaveChangesAsync.
        db.AddRange(entities.SelectMany(e => e as IEnumerable<object> ?? [e]));
        return db.SaveChangesAsync();
    });
    // A track in the stand-in data, and the customer's scan of its receipt.
    public static Scan Track(HostFixture host, Guid p, string c, string currency, long cashback, bool item = false)
    {
        var track = new Stubs.StubTrack { Id = Guid.NewGuid(), PublisherId = p, CustomerId = c, CampaignId = Guid.NewGuid(), CampaignName = "Camp",
            CampaignCode = "camp", DocumentId = Guid.NewGuid(), ReceiptItem = item, Currency = currency, Cashback = cashback, Date = D(2) };
        host.Data(d => ((JArray)d["tracks"]!).Add(JObject.FromObject(track)));
        // The Scan matches the track by DocumentId and is only returned; it reaches the database
        // only if the caller seeds it.
        return new Scan { Id = Guid.NewGuid(), PublisherId = p, CustomerId = c, DocumentId = track.DocumentId, ExpectedDocumentDate = D(3), CreatedAt = D(3) };
    }
    /// <summary>
    /// Replaces the whole hub entry of publisher p, so a second call for the same publisher drops
    /// the settings of the first. The single-quoted JSON the tests pass is accepted by Newtonsoft's
    /// parser.
    /// </summary>
    public static void Hub(HostFixture host, Guid p, string json)
    {
        var path = host.Services.GetRequiredService<IConfiguration>()["ConfigHub:FilePath"]!;
        var hub = JObject.Parse(File.ReadAllText(path));
        hub[p.ToString()] = JObject.Parse(json);
        File.WriteAllText(path, hub.ToString());
    }
}

[Collection("host")]
public sealed class CustomerListTests(HostFixture host)
{
    static CustomerFraudReport Fraud(string c, int day, string value) => new()
    {
        Id = Guid.NewGuid(), CustomerId = c,
        FraudReport = new() { ActivatedAt = T6.D(day), Matters = new() { Items = [new() { Value = value }] } }
    };

    [Fact]
    public async Task Customers_page_through_the_host()
    {
        var p = Guid.NewGuid();
        string a = $"a{p:N}", b = $"b{p:N}";
        await T6.Seed(host, T6.Reg(p, a, 1), T6.Reg(p, b, 2), T6.Bal(p, a, "RUB", 500), T6.Card(p, a), T6.Tag(p, a),
            new[] { 4, 5 }.Select(d => new Scan { Id = Guid.NewGuid(), PublisherId = p, CustomerId = a, CreatedAt = T6.D(d) }),
            Fraud(a, 3, "new"), Fraud(a, 2, "old"),
            new CustomerStatistic { PublisherId = p, CustomerId = a, TotalScansCount = 2, TotalCashback = "{\"RUB\":700}" },
            new TagTitle { Id = Guid.NewGuid(), PublisherId = p, Type = "lvl", Level = 1, Title = "Gold" });
        var client = host.CreateClient();
        const string url = "/services/IDefaultCustomersRetriever/Get";

        var res = await client.PostAsJsonAsync(url, new object[] { new { SortBy = "CreatedAt", SortDirection = "Asc", NeedsTotalCount = true }, p });
        var page = JObject.Parse(await res.Content.ReadAsStringAsync());
        // a, registered on day 1, sorts before b, registered on day 2.
        Assert.Equal(2, (int)page["TotalCount"]!);
        Assert.Equal([a, b], page["Items"]!.Select(x => (string)x["Id"]!));
        var c = page["Items"]![0]!;
        // For a, LastScannedAt is the later of the scans on days 4 and 5. Of its two fraud
        // reports, only the later-activated one, new, appears. The totals come from the statistic
        // row, with the cashback parsed from its JSON. The tag's name is the TagTitle's Gold
        // rather than the tag's own VIP.
        Assert.Equal(T6.D(5), (DateTime)c["LastScannedAt"]!);
        Assert.Equal(500, (long)c["Balance"]!["RUB"]!);
        Assert.Single(c["Cards"]!);
        Assert.Equal("new", (string)Assert.Single(c["FraudReports"]!)["Value"]!);
        Assert.Equal(2, (long)c["TotalScansCount"]!);
        Assert.Equal(700, (long)c["TotalCashback"]!["RUB"]!);
        Assert.Equal("Gold", (string)c["Tags"]![0]!["Name"]!);

        // Sorting by TotalCashback with this request is refused with 400 and a missing message.
        var refused = await client.PostAsJsonAsync(url, new object[] { new { SortBy = "TotalCashback" }, p });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("missing", await refused.Content.ReadAsStringAsync());

        // Page 1 of the default size lies past both customers. TotalCount is 0 although two exist,
        // since NeedsTotalCount is left unset here.
        var second = await host.Use<IDefaultCustomersRetriever, IPageableReadOnlyCollection<Row>>(r => r.Get(new() { Page = 1 }, p));
        Assert.Equal((0u, 0), (second.TotalCount, second.Items.Count));
        Assert.True(await host.Use<IDefaultCustomersRetriever, bool>(r => r.Exists(a, p)));
        Assert.False(await host.Use<IDefaultCustomersRetriever, bool>(r => r.Exists(a, Guid.NewGuid())));
    }

    [Fact]
    public async Task TalleZo_customers_have_its_currencies_sorted_by_TALLEZOMAG()
    {
        var p = Guid.NewGuid();
        string a = $"a{p:N}", b = $"b{p:N}", c = $"c{p:N}";
        await T6.Seed(host, T6.Reg(p, a), T6.Reg(p, b), T6.Reg(p, c),
            T6.Bal(p, a, "TALLEZOMAG", 10), T6.Bal(p, a, "RUB", 5), T6.Bal(p, b, "TALLEZOMAG", 50), T6.Bal(p, c, "RUB", 100),
            new Scan { Id = Guid.NewGuid(), PublisherId = p, CustomerId = a, CreatedAt = T6.D(6) });

        // c, with RUB alone, is not listed, and b with TALLEZOMAG 50 comes before a with 10. a
        // still carries its RUB 5 and its scan on day 6.
        var page = await host.Use<ITalleZoCustomerRetriever, IPageableReadOnlyCollection<TalleZoCustomer>>(r => r.Get(new(), p));
        Assert.Equal(2u, page.TotalCount);
        Assert.Equal([b, a], page.Items.Select(x => x.Id));
        Assert.Equal(T6.D(6), page.Items.Last().LastScannedAt);
        Assert.Equal(5, page.Items.Last().Balance["RUB"]);

        // Pages follow the TALLEZOMAG order over all customers, not only inside the page.
        var more = Enumerable.Range(0, 10).Select(i => $"m{i}{p:N}").ToArray();
        // Adds ten more customers with TALLEZOMAG 1, except the last, which has 100. The first
        // page of 10 out of 12 starts with m9, b, a.
        await T6.Seed(host, more.SelectMany((m, i) => new object[] { T6.Reg(p, m), T6.Bal(p, m, "TALLEZOMAG", i == 9 ? 100 : 1) }).ToArray());
        Assert.Equal([more[9], b, a], (await host.Use<ITalleZoCustomerRetriever, IPageableReadOnlyCollection<TalleZoCustomer>>(r => r.Get(new() { PageCount = 10 }, p)))
            .Items.Take(3).Select(x => x.Id));
    }

    [Fact]
    public async Task PgBonuses_give_the_tracks_of_a_shared_external_id_to_its_first_customer()
    {
        var p = Guid.NewGuid();
        var pg = host.Services.GetRequiredService<IOptions<ExternalMappingOptions>>().Value.PlatformToPublisher["pgbonuses"];
        string a = $"a{p:N}", b = $"b{p:N}", c = $"c{p:N}", d = $"d{p:N}", x = $"x{p:N}";
        CustomerExternalId Ext(string id, int day) => new() { PublisherId = p, CustomerId = id, ExternalPlatformId = "pgbonuses", ExternalId = x, CreatedAt = T6.D(day) };
        // a and b share the external id x, and a's link is created first. c holds PGGILLF1 7 and
        // RUB 100; d holds only RUB 100. The tracks below sit under the platform-side publisher id
        // mapped from pgbonuses.
        await T6.Seed(host, T6.Reg(p, a, 1), T6.Reg(p, b, 2), T6.Reg(p, c, 3), T6.Reg(p, d, 4), Ext(a, 1), Ext(b, 2),
            T6.Bal(p, c, "PGGILLF1", 7), T6.Bal(p, c, "RUB", 100), T6.Bal(p, d, "RUB", 100));
        T6.Track(host, pg, x, "PGGILLF1", 5);
        T6.Track(host, pg, x, "PGGILLF1", 3);
        T6.Track(host, pg, x, "RUB", 100);

        var page = await host.Use<ITalleZoCustomerRetriever, IPageableReadOnlyCollection<TalleZoCustomer>>(r => r.GetPgBonuses(new(), p));
        // d, with no PGGILLF1, is not listed. a gets the PGGILLF1 tracks of x, 5 + 3 = 8, without
        // the RUB track of 100. b, the later holder of x, gets nothing, and c keeps its stored 7.
        Assert.Equal([a, b, c], page.Items.Select(i => i.Id));
        Assert.Equal(["PGGILLF1:8", "", "PGGILLF1:7"], page.Items.Select(i => string.Join(",", i.Balance.Select(kv => $"{kv.Key}:{kv.Value}"))));
        // The sums for x come from one track-sums request to StubServer, starting at page 1.
        Assert.Single(Stubs.StubServer.Received, r => r.Route.StartsWith("GET /v3/track-sums?page=1") && r.Route.EndsWith($"customerIds={x}"));
    }

    [Fact]
    public async Task Customer_info_and_its_404_naming_the_publisher()
    {
        var p = Guid.NewGuid();
        var a = $"a{p:N}";
        // The hub entry enables email verification and leaves minimalPayrollAmount null. The
        // verified EMAIL channel in CommunicationStore is what makes IsEmailVerified true.
        T6.Hub(host, p, "{'customerManagement.communicationChannelsVerification':{'email':{'isEnabled':true}},'publisherSettings':{'minimalPayrollAmount':null}}");
        host.Services.GetRequiredService<CommunicationStore>().Channels[(p, a)] = [new(CustomerCommunicationType.EMAIL, new JObject(), true)];
        var reg = T6.Reg(p, a);
        reg.Email = "a@b.c";
        T6.Track(host, p, a, "RUB", 15050);
        // Marks a as a red fraud customer and sets the publisher's minimal cashback amount to
        // 20000.
        host.Data(d =>
        {
            ((JArray)d["redFraudCustomers"]!).Add(JObject.FromObject(new Stubs.StubCustomer(p, a)));
            d["minimalCashbackAmounts"]![p.ToString()] = 20000;
        });
        await T6.Seed(host, reg, T6.Card(p, a), T6.Tag(p, a), T6.Acc(p, a, "RUB", 100, T6.D(10)), T6.Acc(p, a, "RUB", 50, T6.D(10).AddHours(12)),
            T6.Acc(p, a, "RUB", 70, T6.D(20)), T6.Acc(p, a, "USD", 30, T6.D(5)), T6.Acc(p, a, "RUB", 999),
            new StoredCustomerProperty { Id = Guid.NewGuid(), PublisherId = p, CustomerId = a, CreatedAt = T6.D(1), UpdatedAt = T6.D(1) });

        var info = await host.Use<ICustomerInfoRetriever, CustomerInfo>(r => r.GetAsync(a, p));
        // Expiring accruals are RUB 100 on day 10, RUB 50 twelve hours later that day, RUB 70 on
        // day 20 and USD 30 on day 5; RUB 999 has no expiry. The nearest single one is USD 30. Per
        // currency, RUB sums the 100 and 50, both on day 10, to 150 under day 10, and USD is 30 on
        // day 5.
        Assert.Equal(30, info.NearestExpirableAccrual.Amount);
        Assert.Equal(new ExpiringAmount(150, T6.D(10)), info.NearestExpiringCurrencyAmount["RUB"]);
        Assert.Equal(new ExpiringAmount(30, T6.D(5)), info.NearestExpiringCurrencyAmount["USD"]);
        Assert.True(info.IsEmailVerified);
        var status = info.PayrollsCreationAbilityStatus;
        // The RUB reward of 15050 is the track's cashback. IsBlocked follows the red fraud mark,
        // and NotEnoughCashback holds because 15050 is below the minimum of 20000.
        // InsufficientBalance is false.
        Assert.Equal((15050, true, true, false, 20000), (info.CurrentRewardAmount["RUB"], status.IsBlocked, status.NotEnoughCashback, status.InsufficientBalance, status.MinimalCashbackAmount));
        Assert.Equal((1, 1, 1), (info.Properties.Count, info.Cards.Count, info.CustomerCommunications.Count));
        Assert.Equal("VIP", Assert.Single(info.Tags).Name);
        Assert.True((await host.Use<ICustomerInfoRetriever, CustomerStatus>(r => r.GetStatusAsync(a, p))).IsEmailVerified);

        var missing = await host.CreateClient().PostAsJsonAsync("/services/ICustomerInfoRetriever/GetAsync", new object[] { "nobody", p });
        // An unknown customer over HTTP gives 404, with a body that names the publisher as
        // 'Publisher'.
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Contains("publisher 'Publisher'", await missing.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Suggestions_page_customer_ids_starting_with_a_text()
    {
        var p = Guid.NewGuid();
        var s = $"s{p:N}";
        await T6.Seed(host, T6.Reg(p, s + "1"), T6.Reg(p, s + "2"), T6.Reg(p, "z" + s));

        // The prefix is given in upper case yet still matches the two lower-case ids that start
        // with s, and not the z one. Page 1 of size 1 holds the second of them, s2.
        var page = await host.Send(new CustomerSuggestions.GetPage.Query { PublisherId = p, NameStartsWith = s.ToUpper(), Page = 1, PageCount = 1 });
        Assert.Equal(2u, page.TotalCount);
        Assert.Equal(s + "2", Assert.Single(page.Items)!.Id);
    }
}
