/*
 * Extension methods on sequences: an eager action on each item, a null sequence read as empty, and
 * a test that no item matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Util
{
    public static class MoreEnumerable
    {
        /// <summary>
        /// Runs at once, unlike a deferred LINQ query.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> items)
        {
            return items ?? Enumerable.Empty<T>();
        }

        /// <summary>
        /// True when no item matches (the opposite of Any).
        /// </summary>
        public static bool None<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            return !items.Any(predicate);
        }
    }
}
