/*
 * Get-or-create and append-or-create helpers for any IDictionary, with sync and async factories.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Utilities.Common.Extensions
{
    public static class DictionaryExtensions
    {
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, Func<TKey, TValue> factory)
        {
            // The factory runs only on a miss; lookup and store are separate steps, so concurrent
            // callers on a shared dictionary can both run it, and the later store wins.
            if (!dict.TryGetValue(key, out var value))
            {
                value = factory(key);
                dict[key] = value;
            }

            return value;
        }

        public async static Task<TValue> GetOrAddAsync<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, Func<TKey, Task<TValue>> factory)
        {
            if (!dict.TryGetValue(key, out var value))
            {
                // The dictionary is written after the await, so it may have changed meanwhile; the
                // indexer overwrites any value added in between.
                value = await factory(key).ConfigureAwait(false);
                dict[key] = value;
            }

            return value;
        }

        public static void AddOrUpdate<TKey, TCollection, TItem>(this IDictionary<TKey, TCollection> dict, TKey key, TItem item, Func<TItem, TCollection> factory)
            where TCollection : ICollection<TItem>
        {
            if (dict.TryGetValue(key, out var value))
            {
                value.Add(item);
            }
            else
            {
                // On a miss the factory gets the item and its returned collection is stored as is,
                // so the factory must put the item in it.
                dict[key] = factory(item);
            }
        }

        public async static Task AddOrUpdateAsync<TKey, TCollection, TItem>(this IDictionary<TKey, TCollection> dict, TKey key, TItem item, Func<TItem, Task<TCollection>> factory)
             where TCollection : ICollection<TItem>
        {
            if (dict.TryGetValue(key, out var value))
            {
                value.Add(item);
            }
            else
            {
                dict[key] = await factory(item).ConfigureAwait(false);
            }
        }

    }

}
