/*
 * Tests for the null-tolerant enumerable and dictionary helpers, for sequence and dictionary
 * comparison, and for small sequence operations such as IndexOf, InsertAt and Union. Lazy builds
 * iterator sequences that implement no collection interface. Each helper is therefore also checked
 * on plain sequences, not only on lists and arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities.Common.Extensions;
using Xunit;

namespace Tests
{
    public class EnumerableExtensionsTests
    {
        private static IEnumerable<int> Lazy(params int[] items)
        {
            foreach (int item in items)
            {
                yield return item;
            }
        }

        [Fact]
        public void NullSafeHelpersTreatNullAsEmpty()
        {
            var list = new List<int> { 1, 2, 3 };
            var dictionary = new Dictionary<string, int> { ["a"] = 1 };

            // A null source of each kind becomes an empty one, while a non-null source comes back
            // as the same instance.
            Assert.Empty(((IEnumerable<int>?)null).OrEmpty());
            Assert.Empty(((IReadOnlyCollection<int>?)null).OrEmpty());
            Assert.Empty(((IReadOnlyDictionary<string, int>?)null).OrEmpty());
            Assert.Same(list, ((IEnumerable<int>)list).OrEmpty());
            // OrNullIfEmpty works the other way round: empty gives null, and non-empty gives back
            // the same instance.
            Assert.Null(Lazy().OrNullIfEmpty());
            Assert.Null(((IReadOnlyCollection<int>)Array.Empty<int>()).OrNullIfEmpty());
            Assert.Null(((IReadOnlyDictionary<string, int>)new Dictionary<string, int>()).OrNullIfEmpty());
            Assert.Same(list, ((IReadOnlyCollection<int>)list).OrNullIfEmpty());

            // Existing collections are returned as they are; a lazy sequence is copied, so only
            // its contents can be compared.
            Assert.Same(list, list.ToCollection());
            Assert.Equal(new[] { 1, 2 }, Lazy(1, 2).ToCollection());
            Assert.Same(list, list.ToReadOnlyCollection());
            Assert.Equal(new[] { 1, 2 }, Lazy(1, 2).ToReadOnlyCollection());
            Assert.Same(dictionary, dictionary.ToReadOnlyDictionary());
            // A null dictionary stays null instead of becoming empty.
            Assert.Null(((IDictionary<string, int>?)null).ToReadOnlyDictionary());

            // IsNullOrEmpty also works on lazy sequences, and answers false as soon as there is
            // one item.
            Assert.True(((IEnumerable<int>?)null).IsNullOrEmpty());
            Assert.True(Lazy().IsNullOrEmpty());
            Assert.False(Lazy(1).IsNullOrEmpty());
            Assert.True(((IDictionary<string, int>?)null).IsNullOrEmpty());
            Assert.False(dictionary.IsNullOrEmpty());
        }

        [Fact]
        public void IsNullOrAnyAndIsNullOrNotAnyAskThePredicate()
        {
            var list = new List<int> { 1, 2, 3 };
            IDictionary<string, int> dictionary = new Dictionary<string, int> { ["a"] = 1, ["b"] = 2 };

            // IsNullOrAny is true when the source is null, empty, or has an item that matches the
            // predicate. IsNullOrNotAny is true when the source is null or no item matches.
            Assert.True(list.IsNullOrAny(x => x == 2));
            Assert.False(list.IsNullOrAny(x => x > 5));
            Assert.True(list.IsNullOrNotAny(x => x > 5));
            Assert.False(list.IsNullOrNotAny(x => x == 2));
            // The empty list gives true although nothing matches, so emptiness alone decides.
            Assert.True(new List<int>().IsNullOrAny(x => x > 5));
            Assert.True(((IEnumerable<int>?)null).IsNullOrNotAny(x => x > 5));
            Assert.True(Lazy(1, 2).IsNullOrAny(x => x == 2));
            Assert.False(Lazy(1, 2).IsNullOrNotAny(x => x == 2));

            // The dictionary forms pass each key-value pair to the predicate.
            Assert.True(dictionary.IsNullOrAny(x => x.Value == 2));
            Assert.False(dictionary.IsNullOrAny(x => x.Value > 5));
            Assert.True(dictionary.IsNullOrNotAny(x => x.Value > 5));
            Assert.False(dictionary.IsNullOrNotAny(x => x.Value == 2));
            Assert.True(((IDictionary<string, int>?)null).IsNullOrAny(x => false));
        }

        [Fact]
        public void SafeSequenceEqualComparesNullsSizesAndItems()
        {
            // Two nulls are equal, but null and empty differ unless nullAsEmpty treats null as
            // empty.
            Assert.True(((int[]?)null).SafeSequenceEqual(null));
            Assert.False(((int[]?)null).SafeSequenceEqual(Array.Empty<int>()));
            Assert.True(((int[]?)null).SafeSequenceEqual(Array.Empty<int>(), nullAsEmpty: true));
            // Only the items and their order count, not the container type; a difference in length
            // alone makes two sequences unequal.
            Assert.True(new[] { 1, 2 }.SafeSequenceEqual(Lazy(1, 2)));
            Assert.False(new[] { 1, 2 }.SafeSequenceEqual(new[] { 1, 2, 3 }));
            Assert.False(new[] { 1, 2 }.SafeSequenceEqual(new[] { 2, 1 }));
            // Without a comparer, strings compare case-sensitively.
            Assert.True(new[] { "A" }.SafeSequenceEqual(new[] { "a" }, StringComparer.OrdinalIgnoreCase));
            Assert.False(new[] { "A" }.SafeSequenceEqual(new[] { "a" }));
        }

        [Fact]
        public void SafeDictionaryEqualComparesKeysAndValues()
        {
            // The empty-string value is there to tell an empty value apart from a null one.
            var source = new Dictionary<int, string> { [1] = "A", [2] = "" };

            Assert.True(((IReadOnlyDictionary<int, int>?)null).SafeDictionaryEqual(null));
            // A non-null dictionary compared with null is unequal.
            Assert.False(new Dictionary<int, int> { [1] = 1 }.SafeDictionaryEqual(null));
            Assert.True(new Dictionary<int, int> { [1] = 1 }.SafeDictionaryEqual(new Dictionary<int, int> { [1] = 1 }));
            Assert.False(new Dictionary<int, int> { [1] = 1 }.SafeDictionaryEqual(new Dictionary<int, int> { [1] = 2 }));
            Assert.False(new Dictionary<int, int> { [1] = 1 }.SafeDictionaryEqual(new Dictionary<int, int> { [2] = 1 }));
            Assert.False(new Dictionary<int, int> { [1] = 1 }.SafeDictionaryEqual(new Dictionary<int, int> { [1] = 1, [2] = 2 }));
            // With ParityComparer, the values 1 and 3 are both odd and so count as equal.
            Assert.True(new Dictionary<int, int> { [1] = 1 }.SafeDictionaryEqual(new Dictionary<int, int> { [1] = 3 }, new ParityComparer()));

            Assert.True(source.SafeDictionaryEqual(new Dictionary<int, string> { [1] = "A", [2] = "" }));
            // Values compare case-sensitively unless a StringComparison is given.
            Assert.False(source.SafeDictionaryEqual(new Dictionary<int, string> { [1] = "a", [2] = "" }));
            Assert.True(source.SafeDictionaryEqual(new Dictionary<int, string> { [1] = "a", [2] = "" }, StringComparison.OrdinalIgnoreCase));
            // By default a null value differs from ""; with skipNull, that null no longer counts
            // as a difference.
            Assert.False(source.SafeDictionaryEqual(new Dictionary<int, string> { [1] = "A", [2] = null! }));
            Assert.True(source.SafeDictionaryEqual(new Dictionary<int, string> { [1] = "A", [2] = null! }, skipNull: true));
        }

        /// <summary>
        /// Two numbers are equal when their remainders mod 2 match; the hash uses the same
        /// remainder, so equal numbers always hash alike.
        /// </summary>
        private sealed class ParityComparer : IEqualityComparer<int>
        {
            public bool Equals(int x, int y) => x % 2 == y % 2;

            public int GetHashCode(int obj) => obj % 2;
        }

        [Fact]
        public void SequenceOperationsFindInsertAndAppend()
        {
            var words = new[] { "apple", "Avocado", "banana", "blueberry", "cherry" };

            // DistinctBy keeps the first item for each key: "apple" wins over "Avocado" on 'a',
            // and "banana" over "blueberry" on 'b'. The second call gets the same result from a
            // case-insensitive comparer on the first letter. Both calls go through the class name,
            // so they bind to this library's DistinctBy.
            Assert.Equal(new[] { "apple", "banana", "cherry" }, EnumerableExtensions.DistinctBy(words, x => char.ToLower(x[0])));
            Assert.Equal(new[] { "apple", "banana", "cherry" }, EnumerableExtensions.DistinctBy(words, x => x.Substring(0, 1), StringComparer.OrdinalIgnoreCase));

            // IndexOf returns the first matching index, or -1 if none matches. The second argument
            // is the start index and the third is the count, so searching for 'b' from index 3
            // finds "blueberry" at 3.
            Assert.Equal(2, words.IndexOf(x => x.StartsWith('b')));
            Assert.Equal(-1, words.IndexOf(x => x == "kiwi"));
            Assert.Equal(3, words.IndexOf(x => x.StartsWith('b'), 3));
            Assert.Equal(-1, words.IndexOf(x => x == "apple", 1));
            Assert.Equal(3, words.IndexOf(x => x.StartsWith('b'), 3, 1));
            // Start 1 with count 3 covers indexes 1 to 3, which ends before "cherry" at index 4.
            Assert.Equal(-1, words.IndexOf(x => x == "cherry", 1, 3));

            // InsertAt puts the item at the given index, and appends it when the index is past the
            // end.
            Assert.Equal(new[] { 1, 9, 2, 3 }, Lazy(1, 2, 3).InsertAt(9, 1));
            Assert.Equal(new[] { 1, 2, 3, 9 }, Lazy(1, 2, 3).InsertAt(9, 7));
            // Union adds the item only if it is absent, while Concat always appends it.
            Assert.Equal(new[] { 1, 2, 3 }, Lazy(1, 2, 3).Union(2));
            Assert.Equal(new[] { 1, 2, 3, 4 }, Lazy(1, 2, 3).Union(4));
            Assert.Equal(new[] { 1, 2, 3, 2 }, Lazy(1, 2, 3).Concat(2));
            Assert.Equal(new[] { 5 }, 5.ToEnumerable());
        }
    }
}
