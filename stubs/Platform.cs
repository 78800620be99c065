// Stands in for the platform's contracts and MediatR requests (Platform.*): tracks and receipts answered from nothing.
using Core.Contracts;
using MediatR;
using Platform.Receipts.Primitives;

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
        public bool AllowZeroEntries { get; set; }
        public string[]? IncludeCurrencies { get; set; }
        public string[]? ExcludeCurrencies { get; set; }
        public uint Page { get; set; }
        public uint PageCount { get; set; }
    }

    // No tracks are here: every page is empty.
    public static class GetTrackReceiptsPage
    {
        public sealed class Query : TrackPageQuery;

        public sealed class Handler : IRequestHandler<Query, PageableReadOnlyCollection<TrackReceipt>>
        {
            public Task<PageableReadOnlyCollection<TrackReceipt>> Handle(Query request, CancellationToken ct) =>
                Task.FromResult(new PageableReadOnlyCollection<TrackReceipt>());
        }
    }

    public static class GetTrackReceiptItemsPage
    {
        public sealed class Query : TrackPageQuery;

        public sealed class Handler : IRequestHandler<Query, PageableReadOnlyCollection<TrackReceipt>>
        {
            public Task<PageableReadOnlyCollection<TrackReceipt>> Handle(Query request, CancellationToken ct) =>
                Task.FromResult(new PageableReadOnlyCollection<TrackReceipt>());
        }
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

        // No tracks are here: no cashback.
        public sealed class Handler : IRequestHandler<Query, IReadOnlyCollection<Item>>
        {
            public Task<IReadOnlyCollection<Item>> Handle(Query request, CancellationToken ct) =>
                Task.FromResult<IReadOnlyCollection<Item>>([]);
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

    // The receipts service is not here: every receipt asked for is found.
    public sealed class QueryHandler : IRequestHandler<Query, Receipt>
    {
        public Task<Receipt> Handle(Query request, CancellationToken ct) => Task.FromResult(new Receipt(request.Id));
    }
}
