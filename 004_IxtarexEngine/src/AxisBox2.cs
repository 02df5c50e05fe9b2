using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Axis aligned box.
	/// </summary>
	[FastAccess]
	public partial struct AxisBox2 : IFastAccess
	{
		/// <summary>
		/// Factory method to get a bounding box of a vectors.
		/// </summary>
		/// <param name="p1">First Vector.</param>
		/// <param name="p2">Second Vector.</param>
		public static AxisBox2 FromPoints(Vector2 p1, Vector2 p2)
		{
			Vector2 min = new Vector2(GameMath.Min(p1.X, p2.X), GameMath.Min(p1.Y, p2.Y));
			Vector2 max = new Vector2(GameMath.Max(p1.X, p2.X), GameMath.Max(p1.Y, p2.Y));

			return new AxisBox2(min, max);
		}

		/// <summary>
		/// First() throws on an empty sequence. The sequence is enumerated more than once, so it
		/// must give the same points each time.
		/// </summary>
		public static AxisBox2 FromPoints(IEnumerable<Vector2> points)
		{
			Vector2 min = points.First();
			Vector2 max = points.First();

			foreach (Vector2 p in points)
			{
				min.X = GameMath.Min(min.X, p.X);
				max.X = GameMath.Max(max.X, p.X);

				min.Y = GameMath.Min(min.Y, p.Y);
				max.Y = GameMath.Max(max.Y, p.Y);
			}

			return new AxisBox2(min, max);
		}

		/// <summary>
		/// Factory method to get a bounding box of a with the given center and size.
		/// </summary>
		/// <param name="center">Box center.</param>
		/// <param name="size">Box width/height.</param>
		public static AxisBox2 FromPointSize(Vector2 center, float size)
		{
			Vector2 sizeVector = size * Vector2.One;

			return FromPointSize(center, sizeVector);
		}

		/// <summary>
		/// Factory method to get a bounding box of a with the given center and size.
		/// </summary>
		/// <param name="center">Box center.</param>
		/// <param name="size">Box width, height.</param>
		public static AxisBox2 FromPointSize(Vector2 center, Vector2 size)
		{
			Vector2 min = center - size / 2f;
			Vector2 max = center + size / 2f;

			return new AxisBox2(min, max);
		}

		/// <summary>
		/// Factory method to initialize a bounding box with the given parameters.
		/// </summary>
		/// <remarks>
		/// Use this if minimal and maximal edges are already known.
		/// </remarks>
		public static AxisBox2 FromOrderedPoints(Vector2 pMin, Vector2 pMax)
		{
			return new AxisBox2(pMin, pMax);
		}

		/// <summary>
		/// Initializes a new instance of <see cref="AxisBox2"/> struct.
		/// </summary>
		/// <param name="min">The minimal point.</param>
		/// <param name="max">The maximal point.</param>
		private AxisBox2(Vector2 min, Vector2 max)
			: this()
		{
			MinEdge = min;
			MaxEdge = max;
		}

		/// <summary>
		/// An empty box adds nothing, so the other box is returned as is. This keeps NaN edges of
		/// Empty out of the min/max.
		/// </summary>
		public static AxisBox2 Union(AxisBox2 a, AxisBox2 b)
		{
			if (a.IsEmpty)
			{
				return b;
			}

			if (b.IsEmpty)
			{
				return a;
			}

			Vector2 min = new Vector2(GameMath.Min(a.MinEdge.X, b.MinEdge.X), GameMath.Min(a.MinEdge.Y, b.MinEdge.Y));
			Vector2 max = new Vector2(GameMath.Max(a.MaxEdge.X, b.MaxEdge.X), GameMath.Max(a.MaxEdge.Y, b.MaxEdge.Y));

			return new AxisBox2(min, max);
		}

		/// <summary>
		/// Boxes that only touch give a zero-width box, not Empty. Only a gap on some axis gives
		/// Empty.
		/// </summary>
		public static AxisBox2 Intersection(AxisBox2 a, AxisBox2 b)
		{
			if (a.IsEmpty || b.IsEmpty)
			{
				return Empty;
			}

			Vector2 min = new Vector2(GameMath.Max(a.MinEdge.X, b.MinEdge.X), GameMath.Max(a.MinEdge.Y, b.MinEdge.Y));
			Vector2 max = new Vector2(GameMath.Min(a.MaxEdge.X, b.MaxEdge.X), GameMath.Min(a.MaxEdge.Y, b.MaxEdge.Y));

			if (min.X > max.X || min.Y > max.Y)
			{
				return Empty;
			}

			return new AxisBox2(min, max);
		}

		/// <summary>
		/// Returns <c>True</c> if this <see cref="AxisBox2"/> intersects with the specified <paramref name="other"/>.
		/// </summary>
		/// <param name="other">Other <see cref="AxisBox2"/> to check intersection with.</param>
		/// <returns><c>True</c> if this <see cref="AxisBox2"/> intersects with the specified <paramref name="other"/>.</returns>
		public bool Intersects(AxisBox2 other)
		{
			return MinEdge.X <= other.MaxEdge.X && MaxEdge.X >= other.MinEdge.X &&
				MinEdge.Y <= other.MaxEdge.Y && MaxEdge.Y >= other.MinEdge.Y;
		}

		/// <summary>
		/// Return whether this bounding box contains the specified <see cref="AxisBox2"/>.
		/// </summary>
		/// <param name="other">Tested <see cref="AxisBox2"/>.</param>
		/// <returns><c>True</c> if this bounding box contains the specified <paramref name="other"/>, otherwise <see langword="false"/>.</returns>
		public bool Contains(AxisBox2 other)
		{
			if (other.IsEmpty)
			{
				return false;
			}

			return Intersection(this, other).Equals(other);
		}

		/// <summary>
		/// Return whether the given <paramref name="p"/> is contained by this instance.
		/// </summary>
		/// <param name="p">Test point.</param>
		/// <returns><see langword="true"/> if the specified <paramref name="p"/> is placed inside this <see cref="AxisBox2"/>.</returns>
		public bool Contains(Vector2 p)
		{
			if (IsEmpty)
			{
				return false;
			}

			return p.X >= MinEdge.X && p.Y >= MinEdge.Y &&
				p.X <= MaxEdge.X && p.Y <= MaxEdge.Y;
		}

		/// <summary>
		/// Return the distance over each axis between min and max.
		/// </summary>
		public Vector2 Extent
		{
			// Negative on an inverted box and NaN for Empty.
			get { return MaxEdge - MinEdge; }
		}

		/// <summary>
		/// Translates a box by a given vector.
		/// </summary>
		/// <param name="by"></param>
		public AxisBox2 Translate(Vector2 by)
		{
			return new AxisBox2(MinEdge + by, MaxEdge + by);
		}

		/// <summary>
		/// Returns all the points bounds this AABB.
		/// </summary>
		public IEnumerable<Vector2> Points
		{
			get
			{
				// Bit 0 picks X and bit 1 picks Y, giving the order (min, min), (max, min), (min,
				// max), (max, max).
				for (int i = 0; i < 4; i++)
				{
					yield return new Vector2
					(
						((i & 1) == 0) ? MinEdge.X : MaxEdge.X,
						((i & 2) == 0) ? MinEdge.Y : MaxEdge.Y
					);
				}
			}
		}

		/// <summary>
		/// Clips <c>vector</c> to area contained by this bounding box.
		/// </summary>
		/// <remarks>
		/// This method is intended to be used in rectangle-level processing solely. It is not thus suitable for actual collision detection.
		/// </remarks>
		/// <param name="vector">Vector to clip. Vector is clipped to zero if not inside.</param>
		/// <returns>Clipped vector. This is an intersection of ray from [0, 0] to <c>vector</c> and rectangle border.</returns>
		public Vector2 ClipInside(Vector2 vector)
		{
			if (Contains(vector))
			{
				return vector;
			}

			float newScale = 1.0f;

			for (int i = 0; i < 2; i++)
			{
				float clippedCoordinate = vector[i];

				if (vector[i] < MinEdge[i])
				{
					clippedCoordinate = MinEdge[i];
				}
				else if (vector[i] > MaxEdge[i])
				{
					clippedCoordinate = MaxEdge[i];
				}

				float scalar = clippedCoordinate / vector[i];

				if (scalar < newScale)
				{
					newScale = scalar;
				}
			}

			return vector * newScale;
		}

		/// <summary>
		/// Clips a vector from the center to the rectangle border.
		/// 
		/// Useful for clipping lines to rectangle.
		/// </summary>
		/// <remarks>
		/// This method is intended to be used in rectangle-level processing solely. It is not thus suitable for actual collision detection.
		/// </remarks>
		/// <param name="vector">Vector to clip.</param>
		/// <returns>Clipped vector. This is an intersection of ray from center to <c>vector</c> and rectangle border.</returns>
		public Vector2 PointOnRect(Vector2 vector)
		{
			if (Contains(vector))
			{
				return vector;
			}

			float x0 = vector.X;
			float y0 = vector.Y;
			Vector2 center = Center;
			// When x0 equals center.X the slope is infinite. The side tests then fail, and the top
			// or bottom branch returns x0.
			float centerOffsetDelta = (center.Y - y0) / (Center.X - x0);

			float left = MinEdge.X;
			float right = MaxEdge.X;
			float bottom = MinEdge.Y;
			float top = MaxEdge.Y;

			// Both the left and right checks run when x0 equals center.X, and left is tried first.
			if (x0 <= center.X) // check left side
			{
				float y = centerOffsetDelta * (left - x0) + y0;
				if (bottom <= y && y <= top)
				{
					return new Vector2(left, y);
				}
			}

			if (x0 >= center.X) // check right side
			{
				float y = centerOffsetDelta * (right - x0) + y0;
				if (bottom <= y && y <= top)
				{
					return new Vector2(right, y);
				}
			}

			if (y0 <= center.Y) // check bottom side
			{
				float x = (bottom - y0) / centerOffsetDelta + x0;
				if (left <= x && x <= right)
				{
					return new Vector2(x, bottom);
				}
			}

			if (y0 >= center.Y) // check top side
			{
				float x = (top - y0) / centerOffsetDelta + x0;
				if (left <= x && x <= right)
				{
					return new Vector2(x, top);
				}
			}

			// should never happen
			return vector;
		}

		/// <summary>
		/// Gets the instance representing an empty <see cref="AxisBox2"/>.
		/// </summary>
		public static AxisBox2 Empty
		{
			// NaN edges make IsEmpty true, and all comparisons against them fail.
			get { return new AxisBox2(Vector2.NaN, Vector2.NaN); }
		}

		/// <summary>
		/// Gets a flag whether this <see cref="AxisBox2"/> is empty.
		/// </summary>
		public bool IsEmpty
		{
			get
			{
				return (MinEdge.IsNaN) || (MaxEdge.IsNaN) || (MinEdge.X > MaxEdge.X) || (MinEdge.Y > MaxEdge.Y);
			}
		}

		/// <summary>
		/// Gets or sets the minimum edge.
		/// </summary>
		public Vector2 MinEdge { get; set; }

		/// <summary>
		/// Gets or sets the maximum edge.
		/// </summary>
		public Vector2 MaxEdge { get; set; }

		/// <summary>
		/// Gets the center of a box.
		/// </summary>
		public Vector2 Center
		{
			get { return 0.5f * (MinEdge + MaxEdge); }
		}
	}
}
