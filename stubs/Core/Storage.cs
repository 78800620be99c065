// Stands in for the maker's Core.Storage.EntityFrameworkCore library: soft-delete filter, paging and sorting over EF queries.
using System.Linq.Expressions;
using Core.Contracts;
using Core.Contracts.Http;
using Core.Storage.EntityFrameworkCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Core.Storage.EntityFrameworkCore
{
    public interface IDeletable
    {
        DateTime? DeletedAt { get; set; }
    }

    public static class QueryableExtensions
    {
        public static IQueryable<T> NotDeleted<T>(this IQueryable<T> source) where T : IDeletable
        {
            var x = Expression.Parameter(typeof(T), "x");
            var deletedAt = Expression.Property(x, nameof(IDeletable.DeletedAt));
            var isNull = Expression.Equal(deletedAt, Expression.Constant(null, typeof(DateTime?)));
            return source.Where(Expression.Lambda<Func<T, bool>>(isNull, x));
        }

        public static IQueryable<T> WhereIf<T>(this IQueryable<T> source, bool condition, Expression<Func<T, bool>> predicate) =>
            condition ? source.Where(predicate) : source;

        public static IOrderedQueryable<T> SortQueryable<T, TSort>(this IQueryable<T> source, IQueryableSortOptions<T, TSort> options) =>
            options.SortQueryable(source);

        public static IQueryable<T> ApplyPaging<T>(this IQueryable<T> source, IPageableRequest request)
        {
            var (page, pageCount) = request.GetNormalizedValues();
            return source.Skip((int)(page * pageCount)).Take((int)pageCount);
        }
    }
}

namespace Core.Storage.EntityFrameworkCore.Http
{
    public interface IQueryableSortOptions<T, TSort>
    {
        IOrderedQueryable<T> SortQueryable(IQueryable<T> source);
    }

    public static class HttpQueryableExtensions
    {
        public static IOrderedQueryable<T> OrderByWithOrderDirection<T, TKey>(
            this IQueryable<T> source, Expression<Func<T, TKey>> key, SortOptionsDirection direction) =>
            direction == SortOptionsDirection.Asc ? source.OrderBy(key) : source.OrderByDescending(key);

        public static async Task<PageableReadOnlyCollection<T>> ToPageableReadOnlyCollectionAsync<T>(
            this IQueryable<T> source, IPagingOptions options, CancellationToken ct = default)
        {
            var total = await source.CountAsync(ct);
            var items = await source.ApplyPaging(options).ToListAsync(ct);
            return new PageableReadOnlyCollection<T>(total, items);
        }
    }
}
