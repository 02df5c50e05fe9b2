using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Helpers for data kept as lists of byte segments.
    /// </summary>
    public static class SegmentListExtensions
    {
        /// <summary>
        /// Total bytes over every segment of the list.
        /// </summary>
        public static int AggregateCount(this List<ArraySegment<byte>> segments)
        {
            int count = 0;
            foreach (var segment in segments)
            {
                count += segment.Count;
            }
            return count;
        }
    }

    public static class MoreLinq
    {
        /// <summary>
        /// Whether the first count bytes of the segment equal the first count bytes of the array.
        /// </summary>
        public static bool SequenceEqual(ArraySegment<byte> segment, byte[] array, int count)
        {
            if (segment.Count < count || array.Length < count)
            {
                return false;
            }
            return segment.AsSpan(0, count).SequenceEqual(array.AsSpan(0, count));
        }
    }
}
