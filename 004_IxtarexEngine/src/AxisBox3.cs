using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Represents an axis-aligned box in 3D space. Immutable value type.
    /// </summary>
    [FastAccess]
    public partial struct AxisBox3 : IFastAccess
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AxisBox3"/> struct.
        /// </summary>
        /// <param name="min">The minimum corner.</param>
        /// <param name="max">The maximum corner.</param>
        private AxisBox3(Vector3 min, Vector3 max) : this()
        {
            MinEdge = min;
            MaxEdge = max;
        }

        /// <summary>
        /// Returns the resultant bounds that surround the specified bounds.
        /// </summary>
        /// <param name="a">The A.</param>
        /// <param name="b">The B.</param>
        /// <returns>The union of the bounds.</returns>
        public static AxisBox3 Union(AxisBox3 a, AxisBox3 b)
        {
            // An empty operand adds nothing. When both are empty, b is returned as is.
            if (a.IsEmpty)
            {
                return b;
            }

            if (b.IsEmpty)
            {
                return a;
            }

            var minEdge = new Vector3(
                GameMath.Min(a.MinEdge.X, b.MinEdge.X),
                GameMath.Min(a.MinEdge.Y, b.MinEdge.Y),
                GameMath.Min(a.MinEdge.Z, b.MinEdge.Z));
            var maxEdge = new Vector3(
                GameMath.Max(a.MaxEdge.X, b.MaxEdge.X),
                GameMath.Max(a.MaxEdge.Y, b.MaxEdge.Y),
                GameMath.Max(a.MaxEdge.Z, b.MaxEdge.Z));
            return new AxisBox3(minEdge, maxEdge);
        }

        /// <summary>
        /// Returns the bounds that surround the common volume between the specified bounds.
        /// </summary>
        /// <param name="a">The A.</param>
        /// <param name="b">The B.</param>
        /// <returns>The intersection of the bounds.</returns>
        public static AxisBox3 Intersection(AxisBox3 a, AxisBox3 b)
        {
            if (a.IsEmpty || b.IsEmpty)
            {
                return AxisBox3.Empty;
            }

            var minEdge = new Vector3(
                GameMath.Max(a.MinEdge.X, b.MinEdge.X),
                GameMath.Max(a.MinEdge.Y, b.MinEdge.Y),
                GameMath.Max(a.MinEdge.Z, b.MinEdge.Z));
            var maxEdge = new Vector3(
                GameMath.Min(a.MaxEdge.X, b.MaxEdge.X),
                GameMath.Min(a.MaxEdge.Y, b.MaxEdge.Y),
                GameMath.Min(a.MaxEdge.Z, b.MaxEdge.Z));
            // The comparison is strict, so boxes that only touch give a flat box rather than
            // Empty. X ranges 0..1 and 1..2 yield min = max = 1 on X.
            if (minEdge.X > maxEdge.X || minEdge.Y > maxEdge.Y || minEdge.Z > maxEdge.Z)
            {
                return AxisBox3.Empty;
            }

            return new AxisBox3(minEdge, maxEdge);
        }

        /// <summary>
        /// Returns a bounding box from the provided point (as max and min on all axis).
        /// </summary>
        /// <param name="p1">The first point.</param>
        /// <returns>The bounding box.</returns>
        public static AxisBox3 FromPoint(Vector3 p1)
        {
            return new AxisBox3(p1, p1);
        }

        /// <summary>
        /// Returns a bounding box from the cartesian product of the two provided points.
        /// </summary>
        /// <param name="p1">The first point.</param>
        /// <param name="p2">The second point.</param>
        /// <returns>The bounding box.</returns>
        public static AxisBox3 FromPoints(Vector3 p1, Vector3 p2)
        {
            var min = new Vector3(
                GameMath.Min(p1.X, p2.X),
                GameMath.Min(p1.Y, p2.Y),
                GameMath.Min(p1.Z, p2.Z));
            var max = new Vector3(
                GameMath.Max(p1.X, p2.X),
                GameMath.Max(p1.Y, p2.Y),
                GameMath.Max(p1.Z, p2.Z));
            return new AxisBox3(min, max);
        }

        /// <summary>
        /// Returns a bounding box from the provided set of points.
        /// </summary>
        /// <param name="points">The collection of points.</param>
        /// <returns>The bounding box.</returns>
        public static AxisBox3 FromPoints(IEnumerable<Vector3> points)
        {
            // First throws on an empty sequence. The sequence is enumerated three times, so it
            // must yield the same points each time.
            var min = points.First();
            var max = points.First();
            foreach (var point in points)
            {
                min = new Vector3(
                    GameMath.Min(min.X, point.X),
                    GameMath.Min(min.Y, point.Y),
                    GameMath.Min(min.Z, point.Z));
                max = new Vector3(
                    GameMath.Max(max.X, point.X),
                    GameMath.Max(max.Y, point.Y),
                    GameMath.Max(max.Z, point.Z));
            }

            return new AxisBox3(min, max);
        }

        /// <summary>
        /// Creates a bounding box of a specified size, centered at the provided point.
        /// </summary>
        /// <param name="center">The bounding box center.</param>
        /// <param name="size">The bounding box size.</param>
        /// <returns>The bounding box.</returns>
        public static AxisBox3 FromPointSize(Vector3 center, float size)
        {
            return FromPointSize(center, size * Vector3.One);
        }

        /// <summary>
        /// Creates a bounding box of a specified size, centered at the provided point.
        /// </summary>
        /// <param name="center">The bounding box center.</param>
        /// <param name="size">The bounding box size.</param>
        /// <returns>The bounding box.</returns>
        public static AxisBox3 FromPointSize(Vector3 center, Vector3 size)
        {
            // Size is the full edge length, so size 2 at the origin spans -1..1 on each axis.
            return new AxisBox3(center - (0.5f * size), center + (0.5f * size));
        }

        /// <summary>
        /// Returns whether another axis-aligned bounding box overlaps with the current bounding box.
        /// </summary>
        /// <param name="other">The bounding box that is being tested to determine whether it intersects the current structure.</param>
        /// <returns>True if the other bounding box overlaps with the current bounding box, otherwise false.</returns>
        public bool Intersects(AxisBox3 other)
        {
            // The comparisons are inclusive, so boxes whose faces only touch count as overlapping.
            return this.MinEdge.X <= other.MaxEdge.X && this.MaxEdge.X >= other.MinEdge.X &&
                this.MinEdge.Y <= other.MaxEdge.Y && this.MaxEdge.Y >= other.MinEdge.Y &&
                this.MinEdge.Z <= other.MaxEdge.Z && this.MaxEdge.Z >= other.MinEdge.Z;
        }

        /// <summary>
        /// Returns whether an bounding box is fully inside the current bounding box.
        /// </summary>
        /// <param name="other">AxisBox3 that is being tested if it is contained within the current structure.</param>
        /// <returns>True if the bounding box occurs within the current bounding box.</returns>
        public bool Contains(AxisBox3 other)
        {
            // An empty box is never contained, not even in itself.
            if (other.IsEmpty)
            {
                return false;
            }

            // When other lies inside this box, Max and Min pick other's own edges, so the
            // intersection equals other exactly. Any part outside makes the intersection smaller.
            return AxisBox3.Intersection(this, other).Equals(other);
        }

        /// <summary>
        /// Returns whether a position is inside the current bounding box, including its edges and corners.
        /// </summary>
        /// <param name="p">Position that is being tested if it is contained within the current structure.</param>
        /// <returns>True if the position occurs within the current bounding box.</returns>
        public bool Contains(Vector3 p)
        {
            if (this.IsEmpty)
            {
                return false;
            }

            // Edges are inclusive, so points on faces and corners count as inside.
            return p.X >= this.MinEdge.X && p.Y >= this.MinEdge.Y && p.Z >= this.MinEdge.Z &&
                p.X <= this.MaxEdge.X && p.Y <= this.MaxEdge.Y && p.Z <= this.MaxEdge.Z;
        }

        /// <summary>
        /// Gets the extent bounding box.
        /// </summary>
        public Vector3 Extent => (this.MaxEdge - this.MinEdge);

        /// <summary>
        /// Obtains a bounding box moved by a distance provided.
        /// </summary>
        /// <param name="by">Vector3 with distance in each axis to move the bounding box.</param>
        /// <returns>The axis aligned bounding box.</returns>
        public AxisBox3 Translate(Vector3 by)
        {
            return new AxisBox3(this.MinEdge + by, this.MaxEdge + by);
        }

        /// <summary>
        /// Obtains a bounding box scaled in a factor provided.
        /// </summary>
        /// <param name="scale">Vector3 with the scale factor to scale the bounding box.</param>
        /// <returns>The axis aligned bounding box.</returns>
        public AxisBox3 Scale(Vector3 scale)
        {
            Vector3 center = Center;
            // A negative factor swaps the corners. X from 0 to 2 scaled by -1 about center 1 gives
            // min 2 and max 0, which FromPoints puts back in order.
            var min = center + (scale * (MinEdge - center));
            var max = center + (scale * (MaxEdge - center));
            return FromPoints(min, max);
        }

        /// <summary>
        /// Enumerates the points.
        /// </summary>
        public IEnumerable<Vector3> Points
        {
            get
            {
                for (int i = 0; i < 8; i++)
                {
                    // Bit 0 of i picks X, bit 1 picks Y and bit 2 picks Z, each taking MaxEdge
                    // when set. So i = 0 is MinEdge, i = 7 is MaxEdge and i = 5 is (Max.X, Min.Y,
                    // Max.Z).
                    yield return new Vector3(
                        (i & 1) == 0 ? this.MinEdge.X : this.MaxEdge.X,
                        (i & 2) == 0 ? this.MinEdge.Y : this.MaxEdge.Y,
                        (i & 4) == 0 ? this.MinEdge.Z : this.MaxEdge.Z);
                }
            }
        }

        /// <summary>
        /// Computes the parametric range in which the specified line crosses the current AABB.
        /// </summary>
        /// <param name="line">The line to test.</param>
        /// <param name="tmin">The parameter where the line enters the AABB.</param>
        /// <param name="tmax">The parameter where the line leaves the AABB.</param>
        /// <returns>True if the line crosses the current AABB; otherwise false.</returns>
        private bool IntersectsWithLine(Line3 line, out float tmin, out float tmax)
        {
            Vector3 org = line.Start;
            Vector3 delta = line.End - line.Start;

            tmin = float.NegativeInfinity;
            tmax = float.PositiveInfinity;

            // Slab test: on each axis, the line's parameter range inside [MinEdge, MaxEdge] is
            // intersected with the running [tmin, tmax]. t is measured in units of End - Start, so
            // t = 0 is Start and t = 1 is End. For example, with Start.X = 0, End.X = 10 and the
            // box spanning 2..4 on X, this axis gives 0.2..0.4.
            for (int i = 0; i < 3; ++i)
            {
                float box_min = this.MinEdge[i];
                float box_max = this.MaxEdge[i];
                float xyzorg = org[i];
                float xyzdir = delta[i];
                if (xyzdir != 0)
                {
                    xyzdir = 1.0f / xyzdir;
                    float t1 = (box_max - xyzorg) * xyzdir;
                    float t2 = (box_min - xyzorg) * xyzdir;

                    // A negative direction component makes the max-edge crossing come first, so
                    // the pair is put in order before narrowing.
                    if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
                    if (t1 > tmin) tmin = t1;
                    if (t2 < tmax) tmax = t2;
                    // The ranges no longer overlap, so there is no hit and the remaining axes are not
                    // checked. A range behind Start is left to the callers' [min, max].
                    if (tmin > tmax) return false;
                }
                else if (box_max - xyzorg < 0.0f || box_min - xyzorg > 0.0f)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Tests whether the specified line intersects the current AABB.
        /// </summary>
        /// <param name="line">The line segment to test.</param>
        /// <param name="position1">The first intersection position.</param>
        /// <param name="position2">The second intersection position.</param>
        /// <returns>True if the ray intersects the current AABB; otherwise false.</returns>
        public bool IntersectsWithLine(Line3 line, out Vector3 position1, out Vector3 position2)
        {
            // The range is unbounded, so both crossings are kept whatever their t.
            return IntersectsWithLine(line, out position1, out position2, float.NegativeInfinity, float.PositiveInfinity);
        }

        /// <summary>
        /// Tests whether the specified ray intersects the current AABB.
        /// </summary>
        /// <param name="ray">The ray to test.</param>
        /// <param name="position1">The first intersection position.</param>
        /// <param name="position2">The second intersection position.</param>
        /// <returns>True if the ray intersects the current AABB; otherwise false.</returns>
        public bool IntersectsWithRay(Line3 ray, out Vector3 position1, out Vector3 position2)
        {
            // Only crossings at or after Start are kept.
            return IntersectsWithLine(ray, out position1, out position2, 0, float.PositiveInfinity);
        }

        /// <summary>
        /// Tests whether the current AABB intersects with the specified line segment.
        /// </summary>
        /// <param name="segment">The line segment to test.</param>
        /// <param name="position1">The first intersection position.</param>
        /// <param name="position2">The second intersection position.</param>
        /// <returns>True if the ray intersects the current AABB; otherwise false.</returns>
        public bool IntersectsWithSegment(Line3 segment, out Vector3 position1, out Vector3 position2)
        {
            // Only crossings between Start and End are kept.
            return IntersectsWithLine(segment, out position1, out position2, 0, 1.0f);
        }

        private bool IntersectsWithLine(Line3 line, out Vector3 position1, out Vector3 position2, float min, float max)
        {
            float t1, t2;
            if (IntersectsWithLine(line, out t1, out t2))
            {
                Vector3 dir = line.End - line.Start;
                // A crossing whose t falls outside [min, max] is reported as NaN. The min and max
                // passed in choose line, ray or segment behaviour.
                position1 = (t1 <= max && t1 >= min) ? line.Start + (t1 * dir) : Vector3.NaN;
                position2 = (t2 <= max && t2 >= min) ? line.Start + (t2 * dir) : Vector3.NaN;

                // When only one crossing is in range, it is always moved to position1 and
                // position2 is left as NaN.
                if (position1.IsNaN && !position2.IsNaN)
                {
                    position1 = position2;
                    position2 = Vector3.NaN;
                }

                return !(position1.IsNaN && position2.IsNaN);
            }
            // On a miss both outputs are Zero, not NaN, so callers must check the return value.
            position1 = Vector3.Zero;
            position2 = Vector3.Zero;
            return false;
        }

        #region Public Static Members

        /// <summary>
        /// Returns an empty Axis Aligned Bounding Box.
        /// </summary>
        public static AxisBox3 Empty
        {
            // NaN edges mark an empty box. Every comparison with NaN is false, so Intersects also
            // returns false for Empty.
            get { return new AxisBox3(Vector3.NaN, Vector3.NaN); }
        }
        #endregion

        #region Accessors

        /// <summary>
        /// Gets a value indicating whether the AABB is empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // A box with any min above its max also counts as empty, such as one made by
                // FromPointSize with a negative size.
                return this.MinEdge.IsNaN || this.MaxEdge.IsNaN ||
                    (this.MinEdge.X > this.MaxEdge.X) || (this.MinEdge.Y > this.MaxEdge.Y) || (this.MinEdge.Z > this.MaxEdge.Z);
            }
        }

        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the min edge.
        /// </summary>
        /// <value>
        /// The min edge.
        /// </value>
        public Vector3 MinEdge { get; set; }
        /// <summary>
        /// Gets or sets the max edge.
        /// </summary>
        /// <value>
        /// The max edge.
        /// </value>
        public Vector3 MaxEdge { get; set; }
        /// <summary>
        /// Gets the center.
        /// </summary>
        /// <value>
        /// The center.
        /// </value>
        public Vector3 Center
        {
            get
            {
                return 0.5f * (this.MinEdge + this.MaxEdge);
            }
        }
        #endregion
    }
}
