using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    public static class LinqExtensions
    {
        /// <summary>
        /// The mean of the vectors; throws on an empty sequence, as Enumerable.Average does.
        /// </summary>
        public static Vector3 Average(this IEnumerable<Vector3> vectors)
        {
            Vector3 sum = Vector3.Zero;
            int count = 0;
            foreach (var v in vectors)
            {
                sum += v;
                count++;
            }
            if (count == 0)
                throw new InvalidOperationException("Sequence contains no elements");
            return sum * (1f / count);
        }
    }
}
