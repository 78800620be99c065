using System.Net.Http.Json;
using Core.Contracts;
using Microsoft.Extensions.DependencyInjection;
using PublisherBackend.CustomerManagement.BalanceOperations;
using B = PublisherBackend.CustomerManagement.Contracts.Balance;
using PublisherBackend.CustomerManagement.Contracts.Balance.GetPage;
using PublisherBackend.Storage.Models;
using PublisherBackend.Storage.Models.Shop;
using Stubs;
using static PublisherBackend.CustomerManagement.BalanceOperations.BalanceOperationStatus;

namespace PublisherBackend.CustomerManagement.Tests;

/// <summary>
/// xUnit runs the classes of one collection one after another and hands them the same HostFixture,
/// so the database and files persist across these tests.
/// </summary>
[Collection("host")]
public sealed class BalanceTests(HostFixture host)
{
    /// <summary>
    /// A RUB payroll created on day 1. The set callback runs before the row is returned, so a test
    /// can give it statuses, dates or a commission.
    /// </summary>
    static DbPayroll Pay(Guid p, string c, long amount, Action<DbPayroll>? set = null, string cur = "RUB")
    {
        var x = new DbPayroll { Id = Guid.NewGuid(), PublisherId = p, CustomerId = c, Currency = cur, Amount = amount, CreatedAt = T6.D(1) };
        set?.Invoke(x);
        return x;
    }

    static ShopOrder Order(Guid p, string c, long price, ShopOrderCheckStatus? check = null, ShopOrderCommitmentStatus? commit = null, DateTime? deleted = null) =>
        new() { Id = Guid.NewGuid(), PublisherId = p, CustomerId = c, Currency = "RUB", Price = price, CheckStatus = check, CommitmentStatus = commit, DeletedAt = deleted };

    Task<IPageableReadOnlyCollection<BalanceOperation>> Operations(string c, GetBalanceOperationsPageableRequest request, Guid p) =>
        host.Use<IBalanceOperationsRetriever, IPageableReadOnlyCollection<BalanceOperation>>(r => r.Get(c, request, p));

    [Fact]
    public async Task Real_balance_through_the_host_floored_to_hundreds()
    {
        var p = Guid.NewGuid();
        var a = $"a{p:N}";
        // Each row that the sums leave out holds 5000: this deleted accrual, the disapproved and
        // rejected payrolls, and the canceled and deleted orders. Counting any one of them would
        // shift the asserted sums by 5000.
        var deleted = T6.Acc(p, a, "RUB", 5000);
        deleted.DeletedAt = T6.D(2);
        await T6.Seed(host, T6.Reg(p, a), T6.Acc(p, a, "RUB", 1000), T6.Acc(p, a, "RUB", 200), deleted,
            Pay(p, a, 300, x => x.Commission = 10),
            Pay(p, a, 5000, x => x.CheckStatus = PayrollCheckStatus.Disapproved),
            Pay(p, a, 5000, x => x.CommitmentStatus = PayrollCommitmentStatus.Rejected),
            Order(p, a, 150), Order(p, a, 5000, check: ShopOrderCheckStatus.Canceled),
            Order(p, a, 5000, commit: ShopOrderCommitmentStatus.Canceled), Order(p, a, 5000, deleted: T6.D(2)),
            T6.Bal(p, a, "RUB", 0, storno: 50), T6.Bal(p, a, "USD", 5));
        // Only the track goes to the data file; the Scan that T6.Track returns is not seeded here.
        T6.Track(host, p, a, "RUB", 1234);
        var client = host.CreateClient();

        // Posts the query to the route named by its full type name and keeps the raw body, so the
        // asserts compare exact JSON.
        async Task<string> Real(bool penny) => await (await client.PostAsJsonAsync(
            "/requests/PublisherBackend.CustomerManagement.Contracts.Balance.GetReal.Query",
            new { PublisherId = p, CustomerId = a, ShouldIncludePenny = penny })).Content.ReadAsStringAsync();
        // RUB comes back as 2024 with ShouldIncludePenny and floored to hundreds, 2000, without
        // it. USD is 0 both times, though a USD balance row of 5 is stored.
        Assert.Equal("{\"RUB\":2000,\"USD\":0}", await Real(false));
        Assert.Equal("{\"RUB\":2024,\"USD\":0}", await Real(true));
    }

    [Fact]
    public async Task Stored_balances_positive_by_currency_sorted_and_paged()
    {
        var p = Guid.NewGuid();
        string a = $"a{p:N}", b = $"b{p:N}";
        await T6.Seed(host, T6.Reg(p, a), T6.Reg(p, b),
            T6.Bal(p, a, "RUB", 300), T6.Bal(p, a, "USD", 0), T6.Bal(p, a, "PTS", 100), T6.Bal(p, b, "RUB", 500));

        // USD, with value 0, is left out, and " RUB " with spaces still finds the RUB balance of
        // 300.
        Assert.Equal(["PTS", "RUB"], (await host.Send(new B.Get.Query(p, a))).Items.Select(x => x.Currency).Order());
        Assert.Equal(300, Assert.Single((await host.Send(new B.Get.Query(p, a, " RUB "))).Items).Value);
        var ascending = await host.Send(new Query { PublisherId = p, Currency = "RUB", SortBy = SortType.Value, SortDirection = SortDirection.Ascent });
        Assert.Equal([a, b], ascending.Items.Select(x => x.CustomerId));
        // With no currency, the positive balances of the publisher sort together: 500 of b, then
        // 300 and 100 of a. So TotalCount is 3, and Page 1 of one item holds 300, the second,
        // since pages count from 0.
        var second = await host.Send(new Query { PublisherId = p, SortBy = SortType.Value, SortDirection = SortDirection.Descent, Page = 1, PageCount = 1 });
        Assert.Equal(3u, second.TotalCount);
        Assert.Equal(300, Assert.Single(second.Items).Value);
    }

    [Fact]
    public async Task Balance_updated_events_published_and_posted_when_the_publisher_names_them()
    {
        var p = Guid.NewGuid();
        var a = $"a{p:N}";
        await T6.Seed(host, T6.Reg(p, a), T6.Bal(p, a, "RUB", 300));
        var records = host.Services.GetRequiredService<StubRecords>();
        int Published() => records.Items.Count(r => r.Payload is Events.Balance.CustomerBalanceUpdated.EventOut { Value: 300 } e && e.CustomerId == a);
        int Posted() => StubServer.Received.Count(r => r.Route == "POST /v4/events" && ((string)r.Payload!).Contains(a));

        // The USD command, with no USD balance stored, adds no post, so the two commands give one
        // event and one post.
        await host.Send(new B.GenerateBalanceUpdatedEvent.Command(p, a, " RUB "));
        await host.Send(new B.GenerateBalanceUpdatedEvent.Command(p, a, "USD"));
        Assert.Equal((1, 1), (Published(), Posted()));
        // Once the publisher's hub entry lists no events, a RUB command still publishes but posts
        // nothing more to the events route.
        T6.Hub(host, p, "{'publisherEvents':{'events':[]}}");
        await host.Send(new B.GenerateBalanceUpdatedEvent.Command(p, a, "RUB"));
        Assert.Equal((2, 1), (Published(), Posted()));

        // The empty customer list publishes nothing, so the one event found comes from the call
        // with a.
        await host.Send(new B.GenerateBalancesUpdatedEvent.Command(p, []));
        await host.Send(new B.GenerateBalancesUpdatedEvent.Command(p, [a]));
        Assert.Single(records.Items, r => r.Payload is Events.Balance.CustomersBalancesUpdated.EventOut e && e.PublisherId == p);
    }

    [Fact]
    public async Task Balance_operations_payroll_statuses_and_the_inconsistent_one()
    {
        var p = Guid.NewGuid();
        string a = $"a{p:N}", bad = $"b{p:N}";
        await T6.Seed(host, T6.Reg(p, a), T6.Reg(p, bad), T6.Acc(p, a, "RUB", 100), Pay(p, a, 1),
            Pay(p, a, 2, x => (x.CheckedAt, x.CheckStatus) = (T6.D(2), PayrollCheckStatus.Approved)),
            Pay(p, a, 3, x => x.ExecutedAt = T6.D(3)),
            Pay(p, a, 4, x => (x.CheckedAt, x.CheckStatus) = (T6.D(2), PayrollCheckStatus.Disapproved)),
            Pay(p, a, 5, x => (x.CommittedAt, x.CommitmentStatus) = (T6.D(4), PayrollCommitmentStatus.Rejected)),
            Pay(p, a, 6, x => (x.CommittedAt, x.CommitmentStatus) = (T6.D(4), PayrollCommitmentStatus.Committed)),
            Pay(p, bad, 7, x => x.CommittedAt = T6.D(4)));

        var operations = await Operations(a, new(), p);
        // TotalCount 7 is the accrual plus the six payrolls of a. Ordered by amount: 1 with no
        // status, 2 approved and 3 executed are InProgress; 4 is Disapproved, 5 Rejected, and 6,
        // committed, is Paid.
        Assert.Equal(7u, operations.TotalCount);
        Assert.Equal([InProgress, InProgress, InProgress, Disapproved, Rejected, Paid],
            operations.Items.Where(x => x.Type == BalanceOperationType.Payroll).OrderBy(x => x.Amount).Select(x => x.PayrollStatus!.Value));
        // The payroll of bad has CommittedAt set but no CommitmentStatus, and listing that
        // customer throws.
        await Assert.ThrowsAsync<ArgumentException>(() => Operations(bad, new(), p));
    }

    /// <summary>
    /// Seeded amounts are accruals RUB 100, RUB 0, USD 50 and EUR 20; payrolls USD 7 and RUB 0; a
    /// receipt track RUB 40; and item tracks RUB 0 and USD 0. Zeros show only with
    /// AllowZeroEntries, which brings in the three RUB ones in the last row. An excluded currency
    /// drops out even when it is also included, as in the third row.
    /// </summary>
    [Theory]
    [InlineData("RUB,USD", "", false, "RUB:100,RUB:40,USD:50,USD:7")]
    [InlineData("", "USD", false, "EUR:20,RUB:100,RUB:40")]
    [InlineData("RUB,USD", "USD", false, "RUB:100,RUB:40")]
    [InlineData("RUB", "", true, "RUB:0,RUB:0,RUB:0,RUB:100,RUB:40")]
    public async Task Balance_operations_currency_include_exclude_and_zero_entries(string include, string exclude, bool zero, string expected)
    {
        var p = Guid.NewGuid();
        var a = $"a{p:N}";
        await T6.Seed(host, T6.Reg(p, a), T6.Acc(p, a, "RUB", 100), T6.Acc(p, a, "RUB", 0), T6.Acc(p, a, "USD", 50),
            T6.Acc(p, a, "EUR", 20), Pay(p, a, 7, cur: "USD"), Pay(p, a, 0),
            T6.Track(host, p, a, "RUB", 40), T6.Track(host, p, a, "RUB", 0, item: true), T6.Track(host, p, a, "USD", 0, item: true));
        T6.Track(host, p, "other", "RUB", 9);
        // An empty cell gives null, meaning no filter, which is why EUR shows in the second row.
        string[]? Split(string s) => s == "" ? null : s.Split(',');

        var operations = await Operations(a, new() { IncludeCurrencies = Split(include), ExcludeCurrencies = Split(exclude), AllowZeroEntries = zero }, p);
        Assert.Equal(expected, string.Join(",", operations.Items.Select(x => $"{x.Currency}:{x.Amount}").Order(StringComparer.Ordinal)));
        // The total counts the filtered entries, not every seeded one.
        Assert.Equal((uint)operations.Items.Count, operations.TotalCount);
    }
}
