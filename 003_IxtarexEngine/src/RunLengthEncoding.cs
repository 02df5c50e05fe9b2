using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    public static class RunLengthEncoding
    {
        /// <summary>
        /// Runs of equal adjacent items as (item, count): a, a, b → (a, 2), (b, 1).
        /// </summary>
        public static IEnumerable<Tuple<T, int>> RunLengthEncode<T>(this IEnumerable<T> items)
        {
            return RunLengthEncode(items, null, default(T));
        }

        /// <summary>
        /// As RunLengthEncode, but a wildcard item joins the run before it; only wildcards at the
        /// start make a run of their own. a, *, a, b, * → (a, 3), (b, 2).
        /// </summary>
        public static IEnumerable<Tuple<T, int>> RunLengthEncode<T>(this IEnumerable<T> items, T wildcard)
        {
            return RunLengthEncode(items, EqualityComparer<T>.Default, wildcard);
        }

        static IEnumerable<Tuple<T, int>> RunLengthEncode<T>(IEnumerable<T> items, IEqualityComparer<T> wildcardComparer, T wildcard)
        {
            var comparer = EqualityComparer<T>.Default;
            bool started = false;
            T current = default(T);
            int count = 0;
            foreach (T item in items)
            {
                bool joins = started && (comparer.Equals(item, current) || (wildcardComparer != null && wildcardComparer.Equals(item, wildcard)));
                if (joins)
                {
                    count++;
                    continue;
                }
                if (started)
                    yield return Tuple.Create(current, count);
                started = true;
                current = item;
                count = 1;
            }
            if (started)
                yield return Tuple.Create(current, count);
        }
    }
}
