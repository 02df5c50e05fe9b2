using System;
using System.Linq;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Encapsulates the description of an angle.
	/// </summary>
	[FastAccess]
	public partial struct Angle : IFastAccess
	{
		/// <summary>
		/// Zero angle.
		/// </summary>
		public static readonly Angle Zero = FromRadians(0);

		/// <summary>
		/// The Pi angle.
		/// </summary>
		public static readonly Angle Pi = FromRadians(GameMath.Pi);

		/// <summary>
		/// The Tau angle.
		/// </summary>
		public static readonly Angle Tau = FromRadians(GameMath.Tau);

		/// <summary>
		/// Stored in radians. Degree getters and setters convert on every call, so values read back
		/// may differ by rounding.
		/// </summary>
		internal float radians;

		/// <summary>
		/// Creates an angle from a value in radians.
		/// </summary>
		/// <param name="rad">An angle in radians unit.</param>
		public static Angle FromRadians(float rad)
		{
			return new Angle(rad);
		}

		/// <summary>
		/// Creates an angle from a value in degrees.
		/// </summary>
		/// <param name="degrees">An angle in degrees unit.</param>
		public static Angle FromDegrees(float degrees)
		{
			return new Angle(degrees * GameMath.Deg2Rad);
		}

		/// <summary>
		/// Normalizes this angle in radians to the specified mode.
		/// </summary>
		/// <param name="mode">Normalization mode. <see cref="AngleNormalizeMode"/></param>
		public Angle Normalize(AngleNormalizeMode mode = AngleNormalizeMode.AroundZero)
		{
			switch (mode)
			{
				case AngleNormalizeMode.AroundZero:
					return Normalize(-GameMath.Pi, GameMath.Pi);
				case AngleNormalizeMode.PositiveTurn:
					return Normalize(0.0f, GameMath.Tau);
				case AngleNormalizeMode.NegativeTurn:
					return Normalize(-GameMath.Tau, 0.0f);
				default:
					return Normalize(-GameMath.Pi, GameMath.Pi);
			}
		}

		/// <summary>
		/// Clamps this angle in radians to the specified range
		/// </summary>
		/// <param name="min">The minimum value in radians.</param>
		/// <param name="max">The maximum value in radians.</param>
		public Angle Clamp(Angle min, Angle max)
		{
			return Clamp(min.radians, max.radians);
		}

		/// <summary>
		/// Returns this angle in radians.
		/// </summary>
		/// <returns>The angle in radian form.</returns>
		public float Radians
		{
			get { return radians; }
			set { radians = value; }
		}

		/// <summary>
		/// Returns this angle in degrees.
		/// </summary>
		/// <returns>The angle in degree form.</returns>
		public float Degrees
		{
			get { return GameMath.Rad2Deg * radians; }
			set { radians = GameMath.Deg2Rad * value; }
		}

		/// <summary>
		/// Finds the distance from angle <paramref name="from"/> to angle <paramref name="to"/>
		/// taking into account that angles range in [-pi, pi), so the distance from -pi to pi is 0 not 2pi
		/// </summary>
		/// <param name="from">The start angle.</param>
		/// <param name="to">The finish angle.</param>
		/// <returns>The smallest signed difference in angles.</returns>
		public static Angle SmallestSignedDifference(Angle from, Angle to)
		{
			var difference = to.Normalize(AngleNormalizeMode.AroundZero) - from.Normalize(AngleNormalizeMode.AroundZero);

			if (difference > Pi)
			{
				return difference - Tau;
			}

			if (difference < -Pi)
			{
				return difference + Tau;
			}

			return difference;
		}

		/// <summary>
		/// Represents the add operator for two angles.
		/// </summary>
		/// <param name="a">The left angle.</param>
		/// <param name="b">The right angle.</param>
		/// <returns>The added angle.</returns>
		public static Angle operator +(Angle a, Angle b)
		{
			return new Angle(a.radians + b.radians);
		}

		/// <summary>
		/// Represents the subtract operator for two angles.
		/// </summary>
		/// <param name="a">The left angle.</param>
		/// <param name="b">The right angle.</param>
		/// <returns>The subtracted angle.</returns>
		public static Angle operator -(Angle a, Angle b)
		{
			return new Angle(a.radians - b.radians);
		}

		/// <summary>
		/// Represents the mulitply operator with the left side being the factor <paramref name="b"/>
		/// and the right side being an angle <paramref name="a"/>.
		/// </summary>
		/// <param name="a">The angle.</param>
		/// <param name="b">The factor.</param>
		/// <returns>The multiplied angle.</returns>
		public static Angle operator *(Angle a, float b)
		{
			return new Angle(b * a.radians);
		}

		/// <summary>
		/// Represents the mulitply operator with the left side being the factor <paramref name="a"/>
		/// and the right side being an angle <paramref name="b"/>.
		/// </summary>
		/// <param name="a">The factor.</param>
		/// <param name="b">The angle.</param>
		/// <returns>The multiplied angle.</returns>
		public static Angle operator *(float a, Angle b)
		{
			return new Angle(a * b.radians);
		}

		/// <summary>
		/// Represents the division of an angle <paramref name="a"/> by a factor <paramref name="b"/>.
		/// </summary>
		/// <param name="a">The angle.</param>
		/// <param name="b">The factor.</param>
		/// <returns>The divided angle.</returns>
		public static Angle operator /(Angle a, float b)
		{
			return new Angle(a.radians / b);
		}

		/// <summary>
		/// Represents the division of an angle <paramref name="a"/> by an angle <paramref name="b"/>.
		/// </summary>
		/// <param name="a">The angle to be divided.</param>
		/// <param name="b">The divisor.</param>
		/// <returns>The ratio of the angles.</returns>
		public static float operator /(Angle a, Angle b)
		{
			return a.radians / b.radians;
		}

		/// <summary>
		/// Negates the angle <paramref name="a"/> in different direction on the same plane.
		/// </summary>
		/// <param name="a">The angle.</param>
		/// <returns>The negated angle.</returns>
		public static Angle operator -(Angle a)
		{
			return new Angle(-a.radians);
		}

		/// <summary>
		/// Represents the equality of two angles.
		/// </summary>
		/// <param name="a">The angle to be tested.</param>
		/// <param name="b">The angle to test for.</param>
		/// <returns>Whether the two angles are equal.</returns>
		public static bool operator ==(Angle a, Angle b)
		{
			return a.radians == b.radians;
		}

		/// <summary>
		/// Represents the inequality of two angles.
		/// </summary>
		/// <param name="a">The angle to be tested.</param>
		/// <param name="b">The angle to test for.</param>
		/// <returns>Whether the two angles are not equal.</returns>
		public static bool operator !=(Angle a, Angle b)
		{
			return a.radians != b.radians;
		}

		/// <summary>
		/// Represents the comparison of two angles.
		/// </summary>
		/// <param name="a">The angle to be tested.</param>
		/// <param name="b">The angle to test for.</param>
		/// <returns>Whether angle <paramref name="a"/> is less that angle <paramref name="b"/>.</returns>
		public static bool operator <(Angle a, Angle b)
		{
			return a.radians < b.radians;
		}

		/// <summary>
		/// Represents the comparison of two angles.
		/// </summary>
		/// <param name="a">The angle to be tested.</param>
		/// <param name="b">The angle to test for.</param>
		/// <returns>Whether angle <paramref name="a"/> is less or equal to angle <paramref name="b"/>.</returns>
		public static bool operator <=(Angle a, Angle b)
		{
			return a.radians <= b.radians;
		}

		/// <summary>
		/// Represents the comparison of two angles.
		/// </summary>
		/// <param name="a">The angle to be tested.</param>
		/// <param name="b">The angle to test for.</param>
		/// <returns>Whether angle <paramref name="a"/> is greater than angle <paramref name="b"/>.</returns>
		public static bool operator >(Angle a, Angle b)
		{
			return a.radians > b.radians;
		}

		/// <summary>
		/// Represents the comparison of two angles.
		/// </summary>
		/// <param name="a">The angle to be tested.</param>
		/// <param name="b">The angle to test for.</param>
		/// <returns>Whether angle <paramref name="a"/> is greater or equal to angle <paramref name="b"/>.</returns>
		public static bool operator >=(Angle a, Angle b)
		{
			return a.radians >= b.radians;
		}

		/// <summary>
		/// Returns whether the angle is equal to the specified object.
		/// </summary>
		/// <param name="obj">The object to test for.</param>
		/// <returns>Whether the angle is equal to the specified object.</returns>
		public override bool Equals(object obj)
		{
			return obj != null && obj is Angle && this == (Angle)obj;
		}

		/// <summary>
		/// Returns whether the angle is equal to the specified angle.
		/// </summary>
		/// <param name="other">The angle to test for.</param>
		/// <returns>Whether the angle is equal to the specified angle.</returns>
		public bool Equals(Angle other)
		{
			return this == other;
		}

		/// <summary>
		/// Retrives the hashcode.
		/// </summary>
		/// <returns>The hashcode.</returns>
		public override int GetHashCode()
		{
			return radians.GetHashCode();
		}

		/// <summary>
		/// Retrives the string representation of the angle.
		/// </summary>
		/// <returns>The string representation of the angle.</returns>
		public override string ToString()
		{
			// The number is formatted with the current culture.
			return Degrees.ToString() + " Deg";
		}

		/// <summary>
		/// Constructs an angle.
		/// </summary>
		/// <param name="rads">The angle in radians.</param>
		private Angle(float rads)
		{
			radians = rads;
		}

		/// <summary>
		/// Normalizes the angle to the range [min, max)
		/// </summary>
		/// <param name="min">The inclusive minimum.</param>
		/// <param name="max">The exclusive maximum.</param>
		private Angle Normalize(float min, float max)
		{
			float result = radians;

			while (result < min)
				result += GameMath.Tau;

			while (result > max)
				result -= GameMath.Tau;

			return new Angle(result);
		}

		/// <summary>
		/// Clamps the angle to the range [min, max].
		/// </summary>
		/// <param name="min">The inclusive minimum.</param>
		/// <param name="max">The inclusive maximum.</param>
		/// <returns>The clamped angle.</returns>
		private Angle Clamp(float min, float max)
		{
			if (radians < min)
				return new Angle(min);

			if (radians > max)
				return new Angle(max);

			return new Angle(radians);
		}
	}
}
