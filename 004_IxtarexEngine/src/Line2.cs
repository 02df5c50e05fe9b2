/*
 * Describes a 2D segment from Start to End and answers nearest-point, distance, intersection and
 * circle-hit questions about it. NearestPointToLine and FindIntersectionWithCircle stay within the
 * segment. PointDeterminant, DistanceSqToPoint and Intersect instead use the infinite line through
 * both points, so results can differ for points beyond the ends. Every method reads only the two
 * endpoints and changes nothing.
 */
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    /// <summary>
    /// The explicit offsets put End right after the eight bytes reserved for Start.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Line2
    {
        [FieldOffset(0)]
        public Vector2 Start;
        [FieldOffset(2 * 4)]
        public Vector2 End;

        public static Line2 FromPoints(Vector2 start, Vector2 end)
        {
            return new Line2(start, end);
        }

        public Line2(Vector2 start, Vector2 end)
        {
            Start = start;
            End = end;
        }

        // http://mathworld.wolfram.com/Point-LineDistance2-Dimensional.html
        public float PointDeterminant(Vector2 point)
        {
            // Signed 2D cross product of End - Start and point - Start: its sign tells which side
            // of the line the point is on, and it is zero on the line. For example, Start (0,0),
            // End (1,0) and point (0,1) give 1*1 - 0*0 = 1.
            return (End.X - Start.X) * (point.Y - Start.Y) - (End.Y - Start.Y) * (point.X - Start.X);
        }

        // Based on ProjectPointVector
        public Vector2 NearestPointToLine(Vector2 point)
        {
            Vector2 lineDifference = End - Start;
            // With Start equal to End the segment is one point, and returning early also keeps the
            // zero LengthSq out of the division below.
            if (lineDifference.IsZero)
            {
                // Degenerate line case.
                return End;
            }

            Vector2 relativeToLine = point - Start;
            float projection = lineDifference.Dot(relativeToLine);
            // The projection is dot(End - Start, point - Start), left unscaled; at zero or below,
            // the point lies behind Start, so the result clamps to Start.
            if (projection <= 0)
            {
                return Start;
            }

            float length = lineDifference.LengthSq;
            // projection / LengthSq is the fraction along the segment, so comparing against
            // LengthSq tests for a fraction of 1 or more, past End, without dividing.
            if (projection >= length)
            {
                return End;
            }

            // Example: Start (0,0), End (4,0) and point (1,3) give projection 4 and LengthSq 16,
            // so the result is Start + 0.25 * (4,0) = (1,0).
            return Start + (projection / length) * lineDifference;
        }

        /// <see cref="ProjectPointVector"/>
        public float DistanceToPoint(Vector2 point)
        {
            return GameMath.Sqrt(DistanceSqToPoint(point));
        }

        /// <see cref="ProjectPointVectorSq"/>
        public float DistanceSqToPoint(Vector2 point)
        {
            Vector2 fromLineToPoint = Start - point;
            Vector2 lineDirection = End - Start;
            // Removes from Start - point its component along the direction, leaving the
            // perpendicular offset to the unbounded line. For example, Start (0,0), End (4,0) and
            // point (9,3) give 9 (distance 3), although End is sqrt(34) away.
            Vector2 projectedPoint = fromLineToPoint - fromLineToPoint.Dot(lineDirection) / lineDirection.LengthSq * lineDirection;
            return projectedPoint.LengthSq;
        }

        // Based on GetIntersectionWithLine
        // http://www.realtimerendering.com/intersections.html#I320
        // http://paulbourke.net/geometry/pointlineplane/
        public Vector2 Intersect(Line2 other)
        {
            Vector2 d = End - Start;
            Vector2 b = other.End - other.Start;
            Vector2 c = Start - other.Start;

            float dot11 = d.Dot(d);
            float dot12 = d.Dot(b);
            float dot22 = b.Dot(b);
            float denom = dot11 * dot22 - dot12 * dot12;
            // denom is zero when the directions are parallel or one line has zero length.
            // Otherwise the result is where the two infinite lines cross, which may lie outside
            // either segment.
            if (denom != 0f)
            {
                float dotd1 = d.Dot(c);
                float dotb1 = b.Dot(c);
                Vector2 p = ((dot12 * dotb1 - dot22 * dotd1) * d) / denom;
                return Start + p;
            }

            // Degenerate line case. Both lines are the same (or at least have the same beginning).
            return Start;
        }

        // Modified version of http://geomalgorithms.com/a13-_intersect-4.html#Intersect%20Segment%20with%20Circle
        public float FindIntersectionWithCircle(Vector2 center, float radius, bool findFirstPointInside)
        {
            // Solves |Start - center + t * direction|^2 = radius^2 for t, the fraction along the
            // segment, and returns that fraction; 1 stands for no hit before End.
            Vector2 direction = End - Start;
            Vector2 relativeToCenter = Start - center;
            float relativeDistance = relativeToCenter.LengthSq;
            float radiusSq = (radius * radius);

            // With findFirstPointInside, a start inside or on the circle that heads toward the
            // center counts as a hit at 0. One that heads outward falls through, and the exit
            // point is reported.
            if (findFirstPointInside && relativeDistance <= radiusSq)
            {
                // Check whether line starts inside circle
                if (direction.Dot(relativeToCenter) < 0)
                {
                    return 0f;
                }
            }

            float length = direction.LengthSq;
            if (length == 0)
            {
                // Degenerate case: line is a point. No intersections actually found.
                return 1;
            }

            // Quadratic coefficients are a = LengthSq, b = 2 dot(offset, direction) and c =
            // |offset|^2 - radius^2; sqrtDet holds the discriminant until its root is taken.
            float b = 2 * relativeToCenter.Dot(direction);
            float c = relativeDistance - radiusSq;
            float sqrtDet = b * b - 4 * length * c;

            // Check whether the line intersects with the circle
            if (sqrtDet >= 0)
            {
                sqrtDet = GameMath.Sqrt(sqrtDet);

                // Calculate normalized X where the two points of intersection.
                float normalizedLength = 2 * length;
                // x1 and x2 are roots scaled by 2a, so checking them against 0..2a tests t in
                // 0..1, and x1 is the nearer crossing. Example: Start (0,0), End (10,0), center
                // (5,0), radius 2 give a 100, b -100, c 21 and discriminant 1600, so x1 is 60 and
                // t is 0.3, the point (3,0).
                float x1 = (-b - sqrtDet);
                if (0 <= x1 && x1 <= normalizedLength)
                {
                    return x1 / normalizedLength;
                }

                float x2 = (-b + sqrtDet);
                if (0 <= x2 && x2 <= normalizedLength)
                {
                    return x2 / normalizedLength;
                }
            }

            // Returned for a miss and for crossings outside 0..1, the same value as a hit exactly
            // at End.
            return 1;
        }
    }
}
