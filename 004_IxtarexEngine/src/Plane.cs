namespace Ixtarex.Engine
{
	/// <summary>Represents an infinite plane.</summary>
	public struct Plane
	{
		private Vector3 point;
		private Vector3 normal;

		/// <summary>Constructs an instance given a point and a normal</summary>
		/// <param name="point">A point on the plane.</param>
		/// <param name="normal">The normal to the plane needs to be normalized.</param>
		public static Plane FromPointNormal(Vector3 point, Vector3 normal)
		{
			return new Plane(point, normal);
		}

		/// <summary>Constructs an instance given three points on the plane.</summary>
		/// <param name="p0">Origin point, needs not be normalized.</param>
		/// <param name="p1">Second point, needs not be normalized.</param>
		/// <param name="p2">Third point, needs not be normalized.</param>
		public static Plane FromPoints(Vector3 p0, Vector3 p1, Vector3 p2)
		{
			Vector3 point = p0;
			// The normal follows the right-hand order of the points; swapping p1 and p2 flips it.
			// Collinear points give a zero cross product, which cannot be normalised into a valid
			// normal.
			Vector3 normal = p1 - p0;
			normal = normal.Cross(p2 - p0);
			normal = normal.GetNormalized();
			return new Plane(point, normal);
		}

		/// <summary>Constructs an instance given two vectors</summary>
		/// <param name="v0">First vector, needs not be normalized.</param>
		/// <param name="v1">Second vector, needs not be normalized.</param>
		public static Plane FromVectors(Vector3 v0, Vector3 v1)
		{
			// Both vectors are taken as offsets from the origin, so the resulting plane always
			// passes through the origin.
			return FromPoints(Vector3.Zero, v0, v1);
		}

		private Plane(Vector3 point, Vector3 normal)
		{
			this.point = point;
			this.normal = normal;
		}

		/// <summary>
		/// The plane on xz axis.
		/// </summary>
		public static readonly Plane XZ = new Plane(Vector3.Zero, new Vector3(0, 1, 0));

		/// <summary>
		/// The plane on xy axis.
		/// </summary>
		public static readonly Plane XY = new Plane(Vector3.Zero, new Vector3(0, 0, 1));

		/// <summary>
		/// The plane on yz axis.
		/// </summary>
		public static readonly Plane YZ = new Plane(Vector3.Zero, new Vector3(1, 0, 0));

		/// <summary>
		/// The distance between the plane and given point.
		/// </summary>
		/// <param name="point">Point to use when calculating the distance from the plane.</param>
		/// <returns>Returns the distance between the plane and given point.</returns>
		public float DistanceToPoint(Vector3 point)
		{
			return GameMath.Abs(this.SignedDistanceToPoint(point));
		}

		/// <summary>
		/// The signed distance between the plane and given point.
		/// </summary>
		/// <param name="point">Point to use when calculating the distance from the plane.</param>
		/// <returns>Returns the signed distance between the plane and given point.</returns>
		public float SignedDistanceToPoint(Vector3 point)
		{
			// This is a true distance only when the normal has unit length; FromPointNormal does
			// not normalise it. The sign is positive on the side the normal points to.
			return (point - this.point).Dot(this.normal);
		}

		/// <summary>
		/// Calculates the intersection between a line and the plane.
		/// </summary>
		/// <param name="line">The line that is to be tested for intersection.</param>
		/// <returns>Returns the point of intersection with the <see cref="Line3"/> (or NaN if the line is parallel to the plane).</returns>
		public Vector3 IntersectWithLine(Line3 line)
		{
			// This is the projection of the line direction onto the normal; zero means the line
			// runs parallel to the plane.
			float denominator = (line.End - line.Start).Dot(this.normal);
			if (denominator == 0) // Line is parallel to the plane
				return Vector3.NaN;
			// The parameter is along Start to End and is not clamped, so the point found may lie
			// beyond either endpoint of the segment.
			float distance = (this.Point - line.Start).Dot(this.normal) / denominator;
			return line.Start + distance * (line.End - line.Start);
		}

		/// <summary>Gets a point that lies on the plane.</summary>
		public Vector3 Point { get { return this.point; } }

		/// <summary>Gets a unit length normal vector to the plane.</summary>
		public Vector3 Normal { get { return this.normal; } }
	}
}
