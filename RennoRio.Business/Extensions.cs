using System;
using System.Collections.Generic;
using System.Linq;

namespace RennoRio.Business
{
    public static class Extensions
    {
        public static bool In<T>(this T value, params T[] values)
        {
            return values.Contains(value);
        }

        /// <summary>
        /// Removes every item that matches and returns how many were removed.
        /// </summary>
        public static int RemoveWhere<T>(this ICollection<T> collection, Func<T, bool> predicate)
        {
            List<T> matches = collection.Where(predicate).ToList();
            foreach (T item in matches)
                collection.Remove(item);
            return matches.Count;
        }

        /// <summary>
        /// The items joined with ";", e.g. "priority;relevance;opportunities".
        /// </summary>
        public static string ToString<T>(this IEnumerable<T> items)
        {
            return string.Join(";", items);
        }

        /// <summary>
        /// Orders notes by the rank of their prefix in GlobalController.OrderedPrefixes; unknown
        /// prefixes go last.
        /// </summary>
        public static IEnumerable<NoteDetails> OrderByPrefix(this IEnumerable<NoteDetails> notes)
        {
            return notes.OrderBy(n => n.Prefix != null && GlobalController.OrderedPrefixes.ContainsKey(n.Prefix) ? GlobalController.OrderedPrefixes[n.Prefix] : int.MaxValue);
        }

        public static bool ContainsInsensitive(this string[] values, string value)
        {
            return values.Any(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
        }
    }
}
