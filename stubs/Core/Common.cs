// Stands in for the maker's Core.Exceptions and Core.Extensions libraries.
using System.Diagnostics.CodeAnalysis;
using FluentValidation.Results;

namespace Core.Exceptions
{
    public class NotFoundException(string? message = null) : Exception(message ?? "Not found.");

    public class NotValidException(IEnumerable<ValidationFailure> errors) : Exception("Not valid.")
    {
        public IReadOnlyCollection<ValidationFailure> Errors { get; } = errors.ToArray();
    }
}

namespace Core.Extensions
{
    public static class Check
    {
        public static T NotNull<T>(T value, string name) => value ?? throw new ArgumentNullException(name);

        public static string NotNullOrWhiteSpace(string? value, string name) =>
            string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("Value cannot be null or whitespace.", name) : value;
    }

    public static class CoreExtensions
    {
        public static T NotNull<T>(this T value, string name) => Check.NotNull(value, name);

        public static string NotNullOrWhiteSpace(this string? value, string name) => Check.NotNullOrWhiteSpace(value, name);

        public static T NotEnumDefault<T>(this T value, string name) where T : struct, Enum =>
            value.Equals(default(T)) ? throw new ArgumentException("Value cannot be the enum default.", name) : value;

        public static bool NotEmpty<T>([NotNullWhen(true)] this IEnumerable<T>? source) => source != null && source.Any();

        public static bool Empty<T>([NotNullWhen(false)] this IEnumerable<T>? source) => !source.NotEmpty();

        public static IEnumerable<TResult> FullOuterJoin<TA, TB, TKey, TResult>(
            this IEnumerable<TA> a, IEnumerable<TB> b, Func<TA, TKey> keyA, Func<TB, TKey> keyB,
            Func<TA, TB, TKey, TResult> projection, TA defaultA = default!, TB defaultB = default!,
            IEqualityComparer<TKey>? comparer = null) where TKey : notnull
        {
            var byA = a.ToLookup(keyA, comparer);
            var byB = b.ToLookup(keyB, comparer);
            var keys = byA.Select(g => g.Key).Union(byB.Select(g => g.Key), comparer);
            return from key in keys
                   from xa in byA[key].DefaultIfEmpty(defaultA)
                   from xb in byB[key].DefaultIfEmpty(defaultB)
                   select projection(xa, xb, key);
        }

        public static IEnumerable<TResult> LeftOuterJoin<TOuter, TInner, TKey, TResult>(
            this IEnumerable<TOuter> outer, IEnumerable<TInner> inner, Func<TOuter, TKey> outerKey,
            Func<TInner, TKey> innerKey, Func<TOuter, TInner, TResult> projection)
        {
            var byKey = inner.ToLookup(innerKey);
            return from o in outer
                   from i in byKey[outerKey(o)].DefaultIfEmpty()
                   select projection(o, i!);
        }
    }
}
