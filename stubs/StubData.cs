// Stands in for the data that other services hold and this module only reads: the platform's tracks, SberID's users,
// the customers with a red fraud report and the minimal cashback amount per publisher. Read from the JSON file at
// Stubs:DataPath at each call (as the config hub file is), so a change shows without a restart.
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs;

public sealed class StubTrack
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; }
    public Guid CampaignId { get; set; }
    public string CampaignName { get; set; }
    public string CampaignCode { get; set; }
    public Guid DocumentId { get; set; }
    // A track of one receipt item; else of the whole receipt.
    public bool ReceiptItem { get; set; }
    public string Currency { get; set; }
    public long Cashback { get; set; }
    public DateTime Date { get; set; }
}

public sealed record StubCustomer(Guid PublisherId, string CustomerId);

public sealed class StubDataFile
{
    public StubTrack[] Tracks { get; set; } = [];
    public Dictionary<string, JObject> SberIdUsers { get; set; } = new();
    public StubCustomer[] RedFraudCustomers { get; set; } = [];
    public Dictionary<Guid, long> MinimalCashbackAmounts { get; set; } = new();
}

public sealed class StubData(IConfiguration configuration)
{
    public StubDataFile Read() => JsonConvert.DeserializeObject<StubDataFile>(File.ReadAllText(
        configuration["Stubs:DataPath"] ?? throw new InvalidOperationException("Stubs:DataPath is not set.")))!;

    public IEnumerable<StubTrack> Tracks(Guid publisherId, string customerId) =>
        Read().Tracks.Where(t => t.PublisherId == publisherId && t.CustomerId == customerId);

    public static Dictionary<string, long> CashbackByCurrency(IEnumerable<StubTrack> tracks) =>
        tracks.GroupBy(t => t.Currency).ToDictionary(g => g.Key, g => g.Sum(t => t.Cashback));
}
