/*
 * Enumerable helpers: ForEach runs an action on each item in order, and Append builds a new array
 * from two arrays and leaves both unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ActiveReports.Server.Misc
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        /// <summary>The first array followed by the second.</summary>
        public static T[] Append<T>(this T[] first, T[] second)
        {
            return first.Concat(second).ToArray();
        }
    }
}
