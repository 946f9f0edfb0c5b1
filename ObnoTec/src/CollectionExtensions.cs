/*
 * Extension helpers for lists: one reads an element as a trimmed string, and one adds a three-item
 * tuple.
 */
using System;
using System.Collections.Generic;

namespace ObnoTec
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Gets string at index, if index is not in range, it returns an empty string.
        /// </summary>
        /// <param name="list">List of string.</param>
        /// <param name="index">Index of element.</param>
        /// <returns>String at index.</returns>
        public static string TryGetString(this List<string> list, int index)
        {
            // An index past the end or a null element gives an empty string, and a present element
            // comes back trimmed, so "  a " becomes "a".
            return ((index < list.Count ? list[index] : null) ?? "").Trim();
        }

        /// <summary>
        /// Adds a tuple to a list of tuples.
        /// </summary>
        public static void AddTuple<T1, T2, T3>(this List<Tuple<T1, T2, T3>> list, T1 a, T2 b, T3 c)
        {
            list.Add(new Tuple<T1, T2, T3>(a, b, c));
        }
    }
}
