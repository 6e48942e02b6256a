/*
 * Null-tolerant helpers for sequences and dictionaries treat null as empty. They read Count from
 * IReadOnlyCollection where available, so the sequence need not be enumerated. The equality checks
 * try reference, null and size shortcuts before comparing elements. The remaining helpers are lazy
 * iterators that locate, insert or append items while passing the source through in order, so
 * their work happens only as the result is enumerated.
 */
namespace Utilities.Common.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics.Contracts;
    using System.Linq;
    using System.Runtime.CompilerServices;

    public static class EnumerableExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        [return: NotNull]
        public static IEnumerable<T> OrEmpty<T>(this IEnumerable<T>? source) => source ?? Enumerable.Empty<T>();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        [return: NotNull]
        public static IReadOnlyCollection<T> OrEmpty<T>(this IReadOnlyCollection<T>? source) => source ?? Array.Empty<T>();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        [return: NotNull]
        public static IReadOnlyDictionary<TKey, TValue> OrEmpty<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue>? source) => source ?? ImmutableDictionary<TKey, TValue>.Empty;

        /// <summary>
        /// Delegates the emptiness test to IsNullOrEmpty, so a read-only collection is checked by
        /// Count and any other sequence by Any.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        [return: MaybeNull]
        public static IEnumerable<T>? OrNullIfEmpty<T>(this IEnumerable<T>? source) => IsNullOrEmpty(source) ? null : source;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        [return: MaybeNull]
        public static IReadOnlyCollection<T>? OrNullIfEmpty<T>(this IReadOnlyCollection<T>? source) => IsNullOrEmpty(source) ? null : source;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        [return: MaybeNull]
        public static IReadOnlyDictionary<TKey, TValue>? OrNullIfEmpty<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue>? source) => IsNullOrEmpty(source) ? null : source;

        /// <summary>
        /// Returns the source itself when it already implements ICollection&lt;T&gt;; only other
        /// sequences are copied into a new List.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        [return: NotNull]
        public static ICollection<T> ToCollection<T>(this IEnumerable<T>? source) => source is ICollection<T> result ? result : source?.ToList()!;

        /// <summary>
        /// Likewise returns an IReadOnlyCollection&lt;T&gt; as is and copies anything else into an
        /// array.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        [return: NotNull]
        public static IReadOnlyCollection<T> ToReadOnlyCollection<T>(this IEnumerable<T>? source) => source is IReadOnlyCollection<T> result ? result : source?.ToArray()!;

        /// <summary>
        /// A dictionary that also implements IReadOnlyDictionary, as Dictionary does, is returned
        /// as is; otherwise its entries are copied into a new Dictionary.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        [return: NotNull]
        public static IReadOnlyDictionary<TKey, TValue> ToReadOnlyDictionary<TKey, TValue>(this IDictionary<TKey, TValue>? source) => source is IReadOnlyDictionary<TKey, TValue> result ? result : source?.ToDictionary(x => x.Key, x => x.Value)!;

        /// <summary>
        /// Null counts as empty. Read-only collections answer by Count; other sequences are probed
        /// with Any, which starts an enumeration.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        public static bool IsNullOrEmpty<T>(this IEnumerable<T>? source) => source is not null ? source is IReadOnlyCollection<T> readOnlyCollection ? readOnlyCollection.Count == 0 : source.Any() is false : true;

        /// <summary>
        /// True for a null source or a read-only collection with Count 0; otherwise true only when
        /// some element matches predicate.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        public static bool IsNullOrAny<T>(this IEnumerable<T>? source, Func<T, bool> predicate) => source is not null ? source is IReadOnlyCollection<T> readOnlyCollection ? readOnlyCollection.Count == 0 || source.Any(predicate) : source.Any(predicate) : true;

        /// <summary>
        /// True for a null source, a read-only collection with Count 0, or any source in which no
        /// element matches predicate.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        public static bool IsNullOrNotAny<T>(this IEnumerable<T>? source, Func<T, bool> predicate) => source is not null ? source is IReadOnlyCollection<T> readOnlyCollection ? readOnlyCollection.Count == 0 || source.Any(predicate) is false : source.Any(predicate) is false : true;

        /// <summary>
        /// Same rules for dictionaries: the Count shortcut applies when the IDictionary also
        /// implements IReadOnlyDictionary, else Any is used.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        public static bool IsNullOrEmpty<TKey, TValue>(this IDictionary<TKey, TValue>? source) => source is not null ? source is IReadOnlyDictionary<TKey, TValue> dictionary ? dictionary.Count == 0 : source.Any() is false : true;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        public static bool IsNullOrAny<TKey, TValue>(this IDictionary<TKey, TValue>? source, Func<KeyValuePair<TKey, TValue>, bool> predicate) => source is not null ? source is IReadOnlyDictionary<TKey, TValue> dictionary ? dictionary.Count == 0 || source.Any(predicate) : source.Any(predicate) : true;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        public static bool IsNullOrNotAny<TKey, TValue>(this IDictionary<TKey, TValue>? source, Func<KeyValuePair<TKey, TValue>, bool> predicate) => source is not null ? source is IReadOnlyDictionary<TKey, TValue> dictionary ? dictionary.Count == 0 || source.Any(predicate) is false : source.Any(predicate) is false : true;

        /// <summary>
        /// Two sequences are equal when they are the same instance or both null. With nullAsEmpty,
        /// null and empty also match each other, e.g. null vs an empty array is true. Without the
        /// flag that case is false, because only one side is null and no elements are compared.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        public static bool SafeSequenceEqual<T>(this IEnumerable<T>? source, IEnumerable<T>? target, IEqualityComparer<T>? comparer, bool nullAsEmpty = false)
        {
            var result = ReferenceEquals(source, target) || (nullAsEmpty ? IsNullOrEmpty(source) && IsNullOrEmpty(target) : source is null && target is null);
            var isSizeEqual = true;

            // Counts are compared only when both sides expose them, so arrays [1,2] and [1,2,3]
            // differ without enumeration; lazy sequences rely on SequenceEqual alone.
            if (!result && source is IReadOnlyCollection<T> sourceCollection && target is IReadOnlyCollection<T> targetCollection)
            {
                isSizeEqual = sourceCollection.Count == targetCollection.Count;
            }

            if (!result && source is not null && target is not null)
            {
                // A null comparer falls back to the default equality of T.
                result = isSizeEqual && source.SequenceEqual(target, comparer ?? EqualityComparer<T>.Default);
            }

            return result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        public static bool SafeSequenceEqual<T>(this IEnumerable<T>? source, IEnumerable<T>? target, bool nullAsEmpty = false) => source.SafeSequenceEqual(target, null, nullAsEmpty);

        /// <summary>
        /// Dictionaries are equal when they are the same instance, both null, or have equal counts
        /// and every source key exists in target with an equal value under comparer.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        public static bool SafeDictionaryEqual<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue>? source, IReadOnlyDictionary<TKey, TValue>? target, IEqualityComparer<TValue>? comparer)
        {
            var result = ReferenceEquals(source, target) || (source is null && target is null);
            var isSizeEqual = true;

            if (!result && source is IReadOnlyCollection<KeyValuePair<TKey, TValue>> sourceCollection && target is IReadOnlyCollection<KeyValuePair<TKey, TValue>> targetCollection)
            {
                isSizeEqual = sourceCollection.Count == targetCollection.Count;
            }

            if (!result && source is not null && target is not null)
            {
                // Once counts match, each source key is looked up in target, so no separate pass
                // over the target keys is made.
                result = isSizeEqual;
                if (result)
                {
                    var internalComparer = comparer ?? EqualityComparer<TValue>.Default;
                    foreach (var key in source.Keys)
                    {
                        // The loop stops at the first missing key or unequal value.
                        if (target.TryGetValue(key, out var value) is false || internalComparer.Equals(source[key], value) is false)
                        {
                            result = false;
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// String-valued variant: values are compared using comparison, which is ordinal by
        /// default.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        public static bool SafeDictionaryEqual<TKey>(this IReadOnlyDictionary<TKey, string>? source, IReadOnlyDictionary<TKey, string>? target, StringComparison comparison = StringComparison.Ordinal, bool skipNull = false)
        {
            // With skipNull, null and empty strings count as equal, e.g. null vs "" is true.
            // Without it only two nulls match, and a null never equals a non-null string.
            bool SafeStringEquals(string? str1, string? str2) => (skipNull ? (str1 is null or "") && (str2 is null or "") : str1 is null && str2 is null) || (str1 is not null && str2 is not null && str1.Equals(str2, comparison));

            var result = ReferenceEquals(source, target) || (source is null && target is null);
            var isSizeEqual = true;

            if (!result && source is IReadOnlyCollection<KeyValuePair<TKey, string>> sourceCollection && target is IReadOnlyCollection<KeyValuePair<TKey, string>> targetCollection)
            {
                isSizeEqual = sourceCollection.Count == targetCollection.Count;
            }

            if (!result && source is not null && target is not null)
            {
                result = isSizeEqual;
                if (result)
                {
                    foreach (var key in source.Keys)
                    {
                        if (target.TryGetValue(key, out var value) is false || SafeStringEquals(source[key], value) is false)
                        {
                            result = false;
                            break;
                        }
                    }
                }
            }

            return result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        public static bool SafeDictionaryEqual<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue>? source, IReadOnlyDictionary<TKey, TValue>? target) => source.SafeDictionaryEqual(target, null);

        /// <summary>
        /// Two elements count as duplicates when their selected members are equal under the default
        /// comparer of T2; that test is wrapped in AnonymousEqualityComparer for Distinct.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        public static IEnumerable<T1> DistinctBy<T1, T2>(this IEnumerable<T1> source, Func<T1, T2> getComparsionMember)
        {
            var memberComparer = EqualityComparer<T2>.Default;

            return source.Distinct(new AnonymousEqualityComparer<T1>((x, y) => memberComparer.Equals(getComparsionMember(x), getComparsionMember(y))));
        }

        /// <summary>
        /// Same, with memberComparer deciding equality of the selected members.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        public static IEnumerable<T1> DistinctBy<T1, T2>(this IEnumerable<T1> source, Func<T1, T2> getComparsionMember, IEqualityComparer<T2> memberComparer) => source.Distinct(new AnonymousEqualityComparer<T1>((x, y) => memberComparer.Equals(getComparsionMember(x), getComparsionMember(y))));

        /// <summary>
        /// Wraps a single item in a lazily produced one-element sequence.
        /// </summary>
        [Pure]
        public static IEnumerable<T> ToEnumerable<T>(this T item)
        {
            yield return item;
        }

        /// <summary>
        /// Returns the zero-based position of the first element matching predicate, or -1 when none
        /// does.
        /// </summary>
        [Pure]
        public static int IndexOf<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            var i = default(int);

            foreach (var item in source)
            {
                if (predicate(item))
                {
                    return i;
                }

                i++;
            }

            return -1;
        }

        /// <summary>
        /// Elements before startIndex are still enumerated and counted but never passed to
        /// predicate, and the returned index is measured from the start of source, not from
        /// startIndex.
        /// </summary>
        [Pure]
        public static int IndexOf<T>(this IEnumerable<T> source, Func<T, bool> predicate, int startIndex)
        {
            var i = default(int);

            foreach (var item in source)
            {
                if (i >= startIndex)
                {
                    if (predicate(item))
                    {
                        return i;
                    }
                }

                i++;
            }

            return -1;
        }

        [Pure]
        public static int IndexOf<T>(this IEnumerable<T> source, Func<T, bool> predicate, int startIndex, int count)
        {
            var i = default(int);

            foreach (var item in source)
            {
                if (i >= startIndex)
                {
                    // Ends the search past the last index of the window
                    // startIndex..startIndex+count-1, e.g. startIndex 2 and count 3 test indexes
                    // 2, 3 and 4 and break at 5. A count of 0 breaks at once.
                    if (i > (startIndex + count) - 1)
                    {
                        break;
                    }

                    if (predicate(item))
                    {
                        return i;
                    }
                }

                i++;
            }

            return -1;
        }

        /// <summary>
        /// Yields item just before the element at index, e.g. [a,b,c] with index 1 gives a, item,
        /// b, c.
        /// </summary>
        [Pure]
        public static IEnumerable<T> InsertAt<T>(this IEnumerable<T> source, T item, int index)
        {
            var isInserted = false;

            using var enumerator = source.GetEnumerator();
            var i = default(int);

            while (enumerator.MoveNext())
            {
                // The comparison uses i before the increment, so i is the position of the current
                // element.
                if (index == i++)
                {
                    yield return item;
                    yield return enumerator.Current;
                    isInserted = true;
                    continue;
                }

                yield return enumerator.Current;
            }

            // An index equal to or beyond the count, a negative index, or an empty source puts
            // item at the end, e.g. index 3 on [a,b,c] gives a, b, c, item.
            if (!isInserted)
            {
                yield return item;
            }
        }

        /// <summary>
        /// Passes source through unchanged, duplicates included, and appends item only if no source
        /// element equals it.
        /// </summary>
        [Pure]
        public static IEnumerable<T> Union<T>(this IEnumerable<T> source, T item, IEqualityComparer<T>? comparer = null)
        {
            var isItemExists = default(bool);
            var itemComparer = comparer ?? EqualityComparer<T>.Default;

            foreach (var original in source)
            {
                // The OR keeps the flag set once a match is seen; whether item is appended is
                // decided only after the whole source has been enumerated.
                isItemExists |= itemComparer.Equals(original, item);
                yield return original;
            }

            if (!isItemExists)
            {
                yield return item;
            }
        }

        /// <summary>
        /// Appends item after all source elements every time, without any equality check.
        /// </summary>
        [Pure]
        public static IEnumerable<T> Concat<T>(this IEnumerable<T> source, T item)
        {
            foreach (var original in source)
            {
                yield return original;
            }

            yield return item;
        }

    }
}
