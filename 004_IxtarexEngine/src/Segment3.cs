/*
 * Models a 3D line segment between two stored end points, with its center and length. It finds the
 * nearest point and the squared distance between the segment and an infinite Line3, or the nearest
 * point on it to a position. Each method projects onto the segment's direction and clamps the
 * result to the end points.
 */
using System.Runtime.InteropServices; // for [StructLayout], [FieldOffset]

namespace Ixtarex.Engine
{
    [StructLayout(LayoutKind.Explicit)]
    public struct Segment3
    {
        [FieldOffset(0)]
        public readonly Vector3 Start;
        [FieldOffset(12)]
        public readonly Vector3 End;

        public static Segment3 FromPoints(Vector3 p1, Vector3 p2)
        {
            return new Segment3(p1, p2);
        }

        public Segment3(Vector3 p1, Vector3 p2)
        {
            Start = p1;
            End = p2;
        }

        public Vector3 Center { get { return 0.5f * (Start + End); } }
        public float Length { get { return (End - Start).Length; } }
        public float LengthSq { get { return (End - Start).LengthSq; } }

        public float DistanceToLine(Line3 line)
        {
            return GameMath.Sqrt(DistanceSqToLine(line));
        }

        /// <summary>
        /// DistanceToLine takes the square root of this result.
        /// </summary>
        public float DistanceSqToLine(Line3 line)
        {
            Vector3 v = End - Start;
            float d = v.LengthSq;

            // A near-zero squared length is treated as a point, which avoids dividing by d below.
            if (d <= 1e-06f) // Segment is just a single point
            {
                return line.DistanceSqToPoint(Start);
            }

            // Finds the closest point on the infinite line through the segment to the other line.
            // t is its projection onto v, scaled by d, so t/d runs from 0 at Start to 1 at End.
            Vector3 nearestLinePos = Line3.FromPoints(Start, End).NearestPointToLine(line);
            float t = v.Dot(nearestLinePos - Start);

            // Clamps to an end point when the nearest spot falls outside the segment. With Start
            // (0,0,0), End (2,0,0) and d=4, a nearest position of (3,0,0) gives t=6 >= 4, so End
            // is used.
            if (t <= 0)
            {
                return line.DistanceSqToPoint(Start);
            }

            if (t >= d)
            {
                return line.DistanceSqToPoint(End);
            }

            return line.DistanceSqToPoint(Start + (t / d) * v);
        }

        /// <summary>
        /// Uses the same projection and clamping as DistanceSqToLine, but returns the point instead
        /// of the distance.
        /// </summary>
        public Vector3 NearestPointToLine(Line3 line)
        {
            Vector3 v = End - Start;
            float d = v.LengthSq;

            if (d <= 1e-06f) // Segment is just a single point
            {
                return line.NearestPointToPosition(Start);
            }

            Vector3 nearestLinePos = Line3.FromPoints(Start, End).NearestPointToLine(line);
            float t = v.Dot(nearestLinePos - Start);

            if (t <= 0)
            {
                return Start;
            }

            if (t >= d)
            {
                return End;
            }

            return Start + (t / d) * v;
        }

        public Vector3 NearestPointToPosition(Vector3 position)
        {
            Vector3 p = position - Start;
            Vector3 v2 = End - Start;
            float l2 = v2.LengthSq;

            // Only an exactly zero length is handled here, unlike the 1e-06 tolerance above. In
            // that case End equals Start.
            if (l2 == 0.0)
            {
                return End;
            }

            // t is the projection of the offset onto the segment scaled by l2, so t/l2 is the
            // fraction along the segment.
            float t = v2.Dot(p);
            if (t <= 0.0)
            {
                return Start;
            }
            if (t >= l2)
            {
                return End;
            }
            return Start + (t / l2) * v2;
        }
    }
} // namespace Ixtarex.Engine
