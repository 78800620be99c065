/*
 * Checks the customers page service, which sorts a publisher's customers by total cashback in one
 * currency or by UpdatedAt and returns each customer's own balance, last scan, cards and
 * marketplace emails. Same-id rows under a second publisher and a USD-only customer are seeded as
 * data that must not leak in.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Tests;

[Collection("host")]
public sealed class CustomersPageTests(HostFixture host)
{
    [Fact]
    public async Task Customers_page_by_total_cashback_and_updated_at_with_each_customers_own_data()
    {
        Guid p = Guid.NewGuid(), q = Guid.NewGuid();
        // The two-digit prefix keeps the ids distinct, and the publisher Guid makes them unique to
        // this test.
        var ids = Enumerable.Range(0, 11).Select(i => $"{i:D2}{p:N}").ToArray();
        var regs = ids.Select((id, i) => { var r = T6.Reg(p, id, i + 1); r.UpdatedAt = T6.D(28 - i); return r; }).ToArray();
        CustomerStatistic Stat(string id, string json, Guid? pub = null) => new() { PublisherId = pub ?? p, CustomerId = id, TotalCashback = json };
        Scan Scan(Guid pub, int day) => new() { Id = Guid.NewGuid(), PublisherId = pub, CustomerId = ids[0], CreatedAt = T6.D(day) };
        // Because 7 and 11 share no factor, i * 7 % 11 takes each value 0..10 once, so cashbacks
        // are distinct; for example i = 1 gives 800 and i = 2 gives 400.
        await T6.Seed(host, regs, ids.Select((id, i) => Stat(id, $"{{\"RUB\":{(i * 7 % 11 + 1) * 100}}}")), T6.Reg(p, $"x{p:N}", 12), Stat($"x{p:N}", "{\"USD\":5}"),
            T6.Card(p, ids[0]), T6.Bal(p, ids[0], "RUB", 5), Scan(p, 3), T6.Reg(q, ids[0]), Stat(ids[0], "{\"RUB\":5000}", q), T6.Bal(q, ids[0], "RUB", 9), Scan(q, 9),
            new DbMarketplaceEmail { Id = Guid.NewGuid(), PublisherId = p, CustomerId = ids[0], Email = "m@b.c", CreatedAt = T6.D(1) });
        var client = host.CreateClient();
        async Task<JObject> Get(object request)
        {
            var res = await client.PostAsJsonAsync("/services/IDefaultCustomersRetriever/Get", new object[] { request, p });
            Assert.Equal(HttpStatusCode.OK, res.StatusCode);
            return JObject.Parse(await res.Content.ReadAsStringAsync());
        }

        // The expected ascending RUB order; descending is its reverse.
        var asc = Enumerable.Range(0, 11).OrderBy(i => i * 7 % 11).Select(i => ids[i]).ToArray();
        foreach (var (dir, order) in new[] { ("Asc", asc), ("Desc", asc.Reverse().ToArray()) })
        {
            // Ten items go on the first page and the eleventh on Page 1; the USD-only customer is
            // not counted.
            var pages = new[] { await Get(new { SortBy = "TotalCashback", TotalCashbackCurrency = "RUB", SortDirection = dir, PageCount = 10, NeedsTotalCount = true }),
                await Get(new { SortBy = "TotalCashback", TotalCashbackCurrency = "RUB", SortDirection = dir, Page = 1, PageCount = 10 }) };
            Assert.Equal(11, (int)pages[0]["TotalCount"]!);
            Assert.Equal(order, pages.SelectMany(x => x["Items"]!).Select(x => (string)x["Id"]!));
        }

        var items = (await Get(new { SortBy = "UpdatedAt" }))["Items"]!;
        Assert.Equal(ids[..10], items.Select(x => (string)x["Id"]!));
        // ids[0] shows publisher p's balance of 5 and its scan on day 3, not q's balance of 9 and
        // scan on day 9.
        Assert.Equal(5, (long)Assert.Single(items[0]!["Balance"]!.Children<JProperty>()).Value);
        Assert.Equal(T6.D(3), (DateTime)items[0]!["LastScannedAt"]!);
        Assert.Single(items[0]!["Cards"]!);
        Assert.Empty(items[1]!["Cards"]!);
        Assert.Equal("m@b.c", (string)items[0]!["MarketplaceEmails"]![0]!["Email"]!);
    }
}
