// Stands in for the platform's contracts and MediatR requests (Platform.*): tracks and receipts answered from the
// stand-in data file (StubData).
using Core.Contracts;
using MediatR;
using Platform.Receipts.Primitives;
using Stubs;

namespace Platform.Campaign.Management.Contracts.TracksForPublisher
{
    public sealed class TrackReceipt
    {
        public Guid TrackId { get; set; }
        public Guid DocumentId { get; set; }
        public IdName Campaign { get; set; }
        public IdName Publisher { get; set; }
        public string Currency { get; set; }
        public long Cashback { get; set; }
    }

    public class TrackPageQuery : IRequest<PageableReadOnlyCollection<TrackReceipt>>
    {
        public Guid PublisherId { get; set; }
        public string CustomerId { get; set; }
        public bool AllowZeroEntries { get; set; }
        public string[]? IncludeCurrencies { get; set; }
        public string[]? ExcludeCurrencies { get; set; }
        public uint Page { get; set; }
        public uint PageCount { get; set; }
    }

    // The customer's tracks of whole receipts (GetTrackReceiptsPage) or of receipt items (GetTrackReceiptItemsPage),
    // newest first, in the included and not excluded currencies, zero ones only when allowed, paged from page 0.
    public abstract class TrackPageHandler<TQuery>(StubData data, bool receiptItems)
        : IRequestHandler<TQuery, PageableReadOnlyCollection<TrackReceipt>> where TQuery : TrackPageQuery
    {
        public Task<PageableReadOnlyCollection<TrackReceipt>> Handle(TQuery q, CancellationToken ct)
        {
            var tracks = data.Tracks(q.PublisherId, q.CustomerId)
                .Where(t => t.ReceiptItem == receiptItems && (q.AllowZeroEntries || t.Cashback != 0)
                    && (q.IncludeCurrencies is not { Length: > 0 } || q.IncludeCurrencies.Contains(t.Currency))
                    && (q.ExcludeCurrencies is not { Length: > 0 } || !q.ExcludeCurrencies.Contains(t.Currency)))
                .OrderByDescending(t => t.Date)
                .ToArray();
            return Task.FromResult(new PageableReadOnlyCollection<TrackReceipt>(tracks.Length, tracks
                .Skip((int)(q.Page * q.PageCount)).Take((int)q.PageCount)
                .Select(t => new TrackReceipt
                {
                    TrackId = t.Id, DocumentId = t.DocumentId, Currency = t.Currency, Cashback = t.Cashback,
                    Campaign = new IdName { Id = t.CampaignId, Name = t.CampaignName },
                    Publisher = new IdName { Id = t.PublisherId }
                })));
        }
    }

    public static class GetTrackReceiptsPage
    {
        public sealed class Query : TrackPageQuery;

        public sealed class Handler(StubData data) : TrackPageHandler<Query>(data, false);
    }

    public static class GetTrackReceiptItemsPage
    {
        public sealed class Query : TrackPageQuery;

        public sealed class Handler(StubData data) : TrackPageHandler<Query>(data, true);
    }
}

// Named from inside PublisherBackend.*, where "Platform." means PublisherBackend.Platform.
namespace PublisherBackend.Platform.Campaign.Management.Contracts.TracksForPublisher
{
    public static class GetCashback
    {
        public sealed record Item(string Currency, long Cashback);

        public sealed record Query(Guid PublisherId, string CustomerId, DateTime? From, DateTime? To, string[]? Currencies, string[]? CampaignCodes)
            : IRequest<IReadOnlyCollection<Item>>;

        // The cashback per currency of that customer's tracks within From and To, in the given currencies and campaigns.
        public sealed class Handler(StubData data) : IRequestHandler<Query, IReadOnlyCollection<Item>>
        {
            public Task<IReadOnlyCollection<Item>> Handle(Query q, CancellationToken ct) =>
                Task.FromResult<IReadOnlyCollection<Item>>(StubData.CashbackByCurrency(data.Tracks(q.PublisherId, q.CustomerId)
                        .Where(t => (q.From == null || t.Date >= q.From) && (q.To == null || t.Date <= q.To)
                            && (q.Currencies is not { Length: > 0 } || q.Currencies.Contains(t.Currency))
                            && (q.CampaignCodes is not { Length: > 0 } || q.CampaignCodes.Contains(t.CampaignCode))))
                    .Select(x => new Item(x.Key, x.Value)).ToArray());
        }
    }
}

namespace Platform.Receipts.Primitives
{
    public sealed record Receipt(Guid Id);
}

namespace Platform.Receipts.Contracts.Universal.GetById
{
    public sealed record Query(Guid Id) : IRequest<Receipt>;

    // A receipt is found when a track has it as its document.
    public sealed class QueryHandler(StubData data) : IRequestHandler<Query, Receipt>
    {
        public Task<Receipt> Handle(Query request, CancellationToken ct) =>
            data.Read().Tracks.Any(t => t.DocumentId == request.Id)
                ? Task.FromResult(new Receipt(request.Id))
                : throw new Core.Exceptions.NotFoundException($"Receipt '{request.Id}' not found.");
    }
}
