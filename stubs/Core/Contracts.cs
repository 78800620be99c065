// Stands in for the maker's Core.Contracts library: ids/names, pageable requests and collections.
namespace Core.Contracts
{
    public class IdName
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class IdName<T>
    {
        public T Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class TotalAndAffectedCounts
    {
        public uint TotalCount { get; set; }
        public uint AffectedCount { get; set; }
    }

    public interface IPageableRequest
    {
        uint Page { get; }
        uint? PageCount { get; }
        uint MinPageCount { get; }
        uint MaxPageCount { get; }
        uint DefaultPageCount { get; }
    }

    public interface IPageableReadOnlyCollection<out T>
    {
        uint TotalCount { get; }
        IReadOnlyCollection<T> Items { get; }
    }

    public sealed class PageableReadOnlyCollection<T> : IPageableReadOnlyCollection<T>
    {
        public PageableReadOnlyCollection() { }

        public PageableReadOnlyCollection(long totalCount, IEnumerable<T> items)
        {
            TotalCount = (uint)totalCount;
            Items = items.ToArray();
        }

        public uint TotalCount { get; init; }
        public IReadOnlyCollection<T> Items { get; init; } = Array.Empty<T>();

        public PageableReadOnlyCollection<TResult> Select<TResult>(Func<T, TResult> selector) =>
            new(TotalCount, Items.Select(selector));
    }

    public static class PageableReadOnlyCollection
    {
        public static PageableReadOnlyCollection<T> TotalCountOf<T>(IEnumerable<T> items, long totalCount) =>
            new(totalCount, items);
    }

    public static class ContractsExtensions
    {
        public static T As<T>(this object value) => (T)value;

        public static (uint Page, uint PageCount) GetNormalizedValues(this IPageableRequest request) =>
            (request.Page, request.PageCount is { } count
                ? Math.Clamp(count, request.MinPageCount, request.MaxPageCount)
                : request.DefaultPageCount);

        public static PageableReadOnlyCollection<T> ToPageableReadOnlyCollection<T>(this IEnumerable<T> items)
        {
            var array = items.ToArray();
            return new(array.Length, array);
        }

        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> items, int size) => items.Chunk(size);
    }
}

namespace Core.Contracts.Http
{
    public interface IPagingOptions : IPageableRequest
    {
    }

    public enum SortOptionsDirection
    {
        Asc,
        Desc,
        Ascending = Asc,
        Descending = Desc
    }
}
