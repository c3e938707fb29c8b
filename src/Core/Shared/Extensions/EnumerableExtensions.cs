/*
 * LINQ helpers for null-tolerant emptiness tests, an Empty fallback instead of null, bounded
 * parallel queries, fixed-size chunking and read-only snapshots.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Core.Shared.Extensions
{
    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source) => source == null || !source.Any();

        /// <summary>
        /// When nothing matches, it returns the shared Empty&lt;T&gt;.Instance, the same object for
        /// every caller, so callers test IsEmpty rather than null.
        /// </summary>
        public static T FirstOrEmpty<T>(this IEnumerable<T> source, Func<T, bool> predicate) where T : Empty, new()
            => source.FirstOrDefault(predicate) ?? Empty<T>.Instance;

        /// <summary>
        /// Math.Max turns a degree of 0 or below into 1, because WithDegreeOfParallelism rejects
        /// values below 1.
        /// </summary>
        public static ParallelQuery<T> InParallel<T>(this IEnumerable<T> source, int maxDegreeOfParallelism)
            => source.AsParallel().WithDegreeOfParallelism(Math.Max(1, maxDegreeOfParallelism));

        /// <summary>
        /// Consecutive chunks of at most size items, in the order of the source.
        /// </summary>
        public static IEnumerable<ICollection<T>> Partition<T>(this IEnumerable<T> source, int size)
        {
            var partition = new List<T>(size);
            foreach (var item in source)
            {
                partition.Add(item);
                if (partition.Count == size)
                {
                    yield return partition;
                    // A fresh list after each yield keeps the chunk already handed out from
                    // changing; for example, five items with size 2 give [1,2], [3,4] and [5].
                    partition = new List<T>(size);
                }
            }

            // This skips an empty tail, so an empty source yields no chunks; with size 0 the count
            // never matches, so every item comes back in one chunk.
            if (partition.Count > 0)
            {
                yield return partition;
            }
        }

        /// <summary>
        /// ToList runs before wrapping, so later changes to the source do not show in the result.
        /// </summary>
        public static ICollection<T> ToReadOnlyCopy<T>(this IEnumerable<T> source) => new ReadOnlyCollection<T>(source.ToList());

        public static string ToDelimitedString<T>(this IEnumerable<T> source, string delimiter) => string.Join(delimiter, source);
    }
}
