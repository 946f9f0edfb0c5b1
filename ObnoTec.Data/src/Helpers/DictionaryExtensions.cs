/*
 * Looks up a key and returns the value type's default, such as null or 0, when it is absent.
 */
using System.Collections.Generic;

namespace ObnoTec
{
    public static class DictionaryExtensions
    {
        public static V GetOrDefault<K, V>(this IDictionary<K, V> dictionary, K key) =>
            dictionary.TryGetValue(key, out V value) ? value : default(V);
    }
}
