/*
 * Tests the filter expression compiler, the indexed cache, the composite counter and the
 * high-resolution clock. Filters come from CreateFilter, which turns the filter text into source
 * that calls FilterPredicates.ContainsIgnoringCase and compiles it with the assembly holding that
 * class. The tests then check both what Evaluate returns and the ValidExpression flag. The cache
 * and clock tests run work on several threads, collect what each call returned, and check that
 * concurrent callers still get one index per value and strictly rising, distinct time stamps.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Utilities.DateTimeZone;
using Core.Shared.Utilities.Generics;
using Core.Shared.Utilities.Lambdas;
using Xunit;

namespace Core.Shared.Utilities.Tests
{
    /// <summary>
    /// The match predicate that compiled filter expressions call; it must be a public top-level
    /// method, since the generated source names it by its full name.
    /// </summary>
    public static class FilterPredicates
    {
        /// <summary>
        /// Matches when match occurs anywhere in text, compared ordinally and ignoring case, so the
        /// text "Bar qux" matches the term "bar".
        /// </summary>
        public static bool ContainsIgnoringCase(string value, string text, string match) =>
            text.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public class ExpressionAndCacheTests
    {
        public ExpressionAndCacheTests()
        {
            Logging.Ensure();
        }

        /// <summary>
        /// ConvertToSourceExpression produces source that calls the given predicate once per term,
        /// and Create compiles that source together with the assembly that defines
        /// FilterPredicates, since the source names that class.
        /// </summary>
        private static Expression<string> CreateFilter(string filterText) =>
            Expression<string>.Create(filterText,
                Expression<string>.ConvertToSourceExpression(filterText, FilterPredicates.ContainsIgnoringCase),
                typeof(FilterPredicates).Assembly);

        /// <summary>
        /// In the first row "bar qux" satisfies foo | bar and has no baz, while "foo baz" fails the
        /// negation. In the second row the quoted phrase, with its ! and brackets, is one literal
        /// term, so "wow really" without the punctuation does not match.
        /// </summary>
        [Theory]
        [InlineData("(foo | bar) & !baz", "bar qux", "foo baz")]
        [InlineData("\"wow! (really)\"", "it is wow! (really)", "wow really")]
        public void Expression_FiltersValuesByTheFilterText(string filterText, string matching, string notMatching)
        {
            var filter = CreateFilter(filterText);

            // The compilable source is the assertion message, so a failed compile shows the
            // generated code.
            Assert.True(filter.ValidExpression, filter.CompilableExpression);
            Assert.True(filter.Evaluate(matching));
            Assert.False(filter.Evaluate(notMatching));
        }

        [Fact]
        public void Expression_MatchesAQuotedAmpersandOrBarLiterally()
        {
            // Inside quotes the & and | characters are text, not operators, so the expression is
            // two literal terms joined by a single or.
            var filter = CreateFilter("\"R&D\" | \"a|b\"");

            Assert.True(filter.Evaluate("dept R&D"), filter.CompilableExpression);
            Assert.True(filter.Evaluate("x a|b y"), filter.CompilableExpression);
        }

        [Fact]
        public void Expression_ThatDoesNotCompileIsFalseForEveryValue()
        {
            // A trailing & has no right operand, so compilation fails, and Evaluate then returns
            // false even for the empty string.
            var filter = CreateFilter("foo &");

            Assert.False(filter.ValidExpression);
            Assert.False(filter.Evaluate("foo"));
            Assert.False(filter.Evaluate(string.Empty));
        }

        [Fact]
        public void IndexedCache_HandsOutOneIndexPerDistinctValue()
        {
            // Indexes start at 1 and follow the order of first Add. Adding a value again returns
            // its existing index, Get of an unused index returns null, and after Clear the
            // numbering starts at 1 again.
            IIndexedCache<string> cache = new IndexedCache<string>("Words");

            Assert.Equal(1, cache.Add("a"));
            Assert.Equal(2, cache.Add("b"));
            Assert.Equal(1, cache.Add("a"));
            Assert.Equal("b", cache.Get(2));
            Assert.Null(cache.Get(3));
            Assert.Equal(2, cache.Count);

            cache.Clear();
            Assert.Null(cache.Get(1));
            Assert.Equal(1, cache.Add("b"));
        }

        [Fact]
        public void IndexedCache_GivesConcurrentAddsOfAValueTheSameIndex()
        {
            IIndexedCache<string> cache = new IndexedCache<string>("Concurrent");
            var added = new System.Collections.Concurrent.ConcurrentBag<(string Value, int Index)>();

            // The 4000 adds cycle through 50 values (i % 50), so each value is added 80 times from
            // up to 8 threads at once.
            Parallel.For(0, 4000, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i => added.Add(("value" + i % 50, cache.Add("value" + i % 50))));

            // The 80 (value, index) pairs of a value collapse into one distinct pair only if every
            // add of that value got the same index. Exactly 50 pairs with indexes 1 to 50 shows
            // that no value got two indexes and that no index was skipped or shared.
            var indexPerValue = added.Distinct().ToList();
            Assert.Equal(50, indexPerValue.Count);
            Assert.Equal(Enumerable.Range(1, 50), indexPerValue.Select(x => x.Index).OrderBy(x => x));
            Assert.All(indexPerValue, x => Assert.Equal(x.Value, cache.Get(x.Index)));
        }

        [Fact]
        public void CompositeCounter_RefusesIncrementsAtTheLimitUntilAnOwnerIsReset()
        {
            // With Limit 3, the increments a, a, b bring the total to 3, and a fourth is refused,
            // leaving the total at 3. Resetting a removes its 2, leaving 1, so b can increment
            // again and then holds 2.
            var counter = new CompositeCounter { Limit = 3 };

            Assert.True(counter.Increment("a"));
            Assert.True(counter.Increment("a"));
            Assert.True(counter.Increment("b"));
            Assert.False(counter.Increment("b"));
            Assert.Equal(3, counter.Value);

            counter.Reset("a");
            Assert.Equal(1, counter.Value);
            Assert.True(counter.Increment("b"));
            Assert.Equal(2, counter["b"]);
        }

        [Fact]
        public void HighResolutionDateTime_IsStrictlyIncreasingAcrossThreads()
        {
            var stamps = new DateTime[4][];
            // Each of the four threads writes its 20000 stamps into its own row of the array, so
            // no row is shared between threads.
            var workers = Enumerable.Range(0, stamps.Length).Select(t => new Thread(() =>
                stamps[t] = Enumerable.Range(0, 20000).Select(_ => HighResolutionDateTime.NowInUTC).ToArray())).ToList();
            workers.ForEach(w => w.Start());
            // Join with a timeout makes the test fail instead of hang if a worker does not finish.
            Assert.All(workers, w => Assert.True(w.Join(Bounded.Timeout)));

            // Every pair of neighbouring stamps within one thread's row must rise strictly.
            Assert.All(stamps, own => Assert.True(own.Zip(own.Skip(1), (earlier, later) => later > earlier).All(x => x)));
            Assert.Equal(DateTimeKind.Utc, stamps[0][0].Kind);
            // One lock orders all threads, so no two calls get the same value.
            Assert.Equal(stamps.Sum(x => x.Length), stamps.SelectMany(x => x).Distinct().Count());
        }
    }
}
