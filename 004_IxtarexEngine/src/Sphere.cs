/*
 * Holds a sphere as a center and radius and finds where a line meets its surface by solving a
 * quadratic in the line parameter.
 */
using System;

namespace Ixtarex.Engine
{
	public class Sphere
	{
		#region Properties

		public Vector3 Position { get; set; }
		public float Radius { get; set; }

		#endregion

		#region Constructors

		public Sphere(Vector3 position, float radius)
		{
			Position = position;
			Radius = radius;
		}

		#endregion

		#region Methods
		
		/// <summary>
		/// Solves |Start + t*Direction - center|² = Radius² for t, and negative t is accepted, so
		/// points before Start are returned too.
		/// </summary>
		public bool IntersectsWithRay(Line3 line, out Vector3 p0, out Vector3 p1)
		{
			// Both outputs start as NaN, so a miss leaves both NaN and a single touching point
			// leaves p1 NaN.
			p1 = p0 = Vector3.NaN;

			var direction = line.Direction;
			var origin = line.Start;
			var center = Position;

			var a = direction.Dot(direction);
			var b = 2.0f * direction.Dot(origin - center);
			var vec = (origin - center);
			var c = vec.Dot(origin - center) - Radius * Radius;
			float d;

			if ((d = b * b - 4.0f * a * c) < 0.0f)
				return false;

			// Example: a unit sphere at the origin, Start (0,1,-5) and Direction (0,0,1) give a=1,
			// b=-10, c=25 and d=0, so t=5 and the line touches at (0,1,0).
			if (GameMath.FPEqual(d, 0.0f))
			{
				var t = -b / (2.0f * a);

				p0 = line.Start + line.Direction * t;
			}
			else
			{
				var t0 = (float)((-b - System.Math.Sqrt(d)) / (2.0f * a));
				var t1 = (float)((-b + System.Math.Sqrt(d)) / (2.0f * a));

				if (t0 > t1)
				{
					var tmp = t0;
					t0 = t1;
					t1 = tmp;
				}

				p0 = line.Start + line.Direction * t0;
				p1 = line.Start + line.Direction * t1;
			}

			return true;
		}

		#endregion
	}
}
