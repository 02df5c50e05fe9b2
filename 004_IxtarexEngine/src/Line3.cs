using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    /// <summary>
    /// End sits at byte offset 12, which assumes Vector3 is three 4-byte floats.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Line3
    {
        [FieldOffset(0)]
        public Vector3 Start;
        [FieldOffset(3 * 4)]
        public Vector3 End;

        public Vector3 Direction { get { return End - Start; } }
        public Vector3 NormalizedDirection { get { return (End - Start).GetNormalized(); } }

        public static Line3 FromPoints(Vector3 start, Vector3 end)
        {
            return new Line3(start, end);
        }

        public static Line3 FromPointDirection(Vector3 start, Vector3 direction)
        {
            return new Line3(start, start + direction);
        }

        public Line3(Vector3 start, Vector3 end)
        {
            Start = start;
            End = end;
        }

        /// <summary>
        /// Calculate the distance between two lines.
        /// </summary>
        public static float LineToLineDistance(Line3 line1, Line3 line2)
        {
            return GameMath.Sqrt(LineToLineDistanceSq(line1, line2));
        }

        /// <summary>
        /// Calculate the squared distance between two lines. This method is more efficient than <see cref="LineToLineDistance"/>.
        /// </summary>
        public static float LineToLineDistanceSq(Line3 line1, Line3 line2)
        {
            // Both lines are treated as infinite, not as segments.
            Vector3 lineDirection1 = line1.End - line1.Start;
            Vector3 lineDirection2 = line2.End - line2.Start;
            Vector3 relativePosition = line2.Start - line1.Start;

            // Their distance can be computed via the squared distance of the nearest point on either line.
            float dot11 = lineDirection1.Dot(lineDirection1);
            float dot12 = lineDirection1.Dot(lineDirection2);
            float dot22 = lineDirection2.Dot(lineDirection2);
            float dotC2 = lineDirection1.Dot(relativePosition);
            float denom = dot11 * dot22 - dot12 * dot12;

            // If the denominator is zero, then the angle between lines is close to zero. In this case we'll pick an
            // arbitrary point on the nearest line as the nearest point and calculate the squared distance relative
            // to that line.
            if (denom != 0.0f)
            {
                float dotC1 = lineDirection2.Dot(relativePosition);
                Vector3 projection1 = (dot12 * dotC1 - dot22 * dotC2) * lineDirection1;
                Vector3 projection2 = (dot11 * dotC1 - dot12 * dotC2) * lineDirection2;
                return (relativePosition + (projection1 - projection2) / denom).LengthSq;
            }
            else
            {
                // Parallel case: the gap is the distance from line1.Start to its projection on
                // line2.
                return Vector3.DistanceSq(line1.Start, line2.Start - lineDirection1 * (dotC2 / dot11));
            }
        }

        // Based on ProjectPointVector
        public Vector3 NearestPointToLine(Line3 line2)
        {
            // Returns the point on this line nearest to line2, with both lines treated as
            // infinite.
            Vector3 lineDirection1 = End - Start;
            Vector3 lineDirection2 = line2.End - line2.Start;
            Vector3 relativePosition = Start - line2.Start;

            float dot11 = lineDirection1.Dot(lineDirection1);
            float dot12 = lineDirection1.Dot(lineDirection2);
            float dot22 = lineDirection2.Dot(lineDirection2);
            float denom = dot11 * dot22 - dot12 * dot12;

            if (denom != 0f)
            {
                float dotc1 = lineDirection2.Dot(relativePosition);
                float dotc2 = lineDirection1.Dot(relativePosition);
                Vector3 p = ((dot12 * dotc1 - dot22 * dotc2) * lineDirection1) / denom;
                return Start + p;
            }

            // Degenerate line case. Both lines are the same (or at least have the same beginning).
            return Start;
        }

        // http://www.realtimerendering.com/intersections.html#I320
        public Vector3 NearestPointToPosition(Vector3 position)
        {
            Vector3 direction = End - Start;
            Vector3 relativeToStart = position - Start;
            // Not clamped to the segment, so the result may lie beyond Start or End. It gives the
            // same point as ProjectPoint.
            return Start + direction.Dot(relativeToStart) / direction.LengthSq * direction;
        }

        /// <see cref="ProjectPointVector"/>
        public float DistanceToPoint(Vector3 point)
        {
            return GameMath.Sqrt(DistanceSqToPoint(point));
        }

        /// <see cref="ProjectPointVectorSq"/>
        public float DistanceSqToPoint(Vector3 point)
        {
            Vector3 fromLineToPoint = Start - point;
            Vector3 lineDirection = End - Start;
            Vector3 projectedPoint = fromLineToPoint - fromLineToPoint.Dot(lineDirection) / lineDirection.LengthSq * lineDirection;
            return projectedPoint.LengthSq;
        }

        public Vector3 ProjectPoint(Vector3 point)
        {
            Vector3 startToPoint = point - Start;
            Vector3 axis = End - Start;
            float axisLengthSq = axis.Dot(axis);

            float q = startToPoint.Dot(axis) / axisLengthSq;
            return Start + q * axis;
        }
    }
}
