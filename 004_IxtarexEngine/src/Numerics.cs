using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Engine
{
	public static class Numerics {

		/// <summary>
		/// Calculates the integral of a function over defined interval, using the Simpsom's rule.
		/// </summary>
		/// <param name="func">Function to integrate.</param>
		/// <param name="a">Start of the integration interval.</param>
		/// <param name="b">Stop of the integration interval.</param>
		/// <param name="n">An increasing integer that represents the computation intensity. graphically represents the number of strips.</param>
		/// <returns>Returns the value of the integral, number grows with the intensity.</returns>
		public static float SimpsonRule(System.Func<float, float> func, float a, float b, int n)
		{
			// Simpson's rule weights assume n is even and positive; n = 0 divides by zero, and an
			// odd n skips the final interior point.
			float stepWidth = (b - a) / n;
			float result = 0.0f;
			result += func(a);
			result += func(b);
			// Odd-indexed interior samples take weight 4, e.g. n = 4 samples i = 1 and 3.
			for (int i = 1; i < n; i += 2)
			{
				result += 4 * func(a + i * stepWidth);
			}
			// Even-indexed interior samples take weight 2; with n = 4 only i = 2 contributes,
			// giving weights 1,4,2,4,1.
			for (int i = 2; i < n - 1; i += 2)
			{
				result += 2 * func(a + i * stepWidth);
			}
			return result * (stepWidth / 3);
		}

		/// <summary>
		/// Gaussian function
		/// </summary>
		/// <param name="x">X value</param>
		/// <param name="a">Parameter a</param>
		/// <param name="b">Parameter b</param>
		/// <param name="c">Parameter c</param>
		/// <returns>
		/// A Gaussian function returns values in the range [0..a] using x: f (x) = ae ^ {- (X-b) ^ 
		/// 2/2c ^ 2}.
		/// Parameters: b is the position of the centerline, c it the standard deviation value (affects curve width), a is the area under the gaussian - curve shinkage.
		/// </returns>
		public static float Gaussian(float x, float a, float b, float c)
		{
			x -= b;
			float num = x * x;
			// A sigma of zero makes the denominator zero, so the exponent becomes infinite or NaN.
			float den = 2.0f * c * c;
			float pow = -num / den;
			return a * GameMath.Pow(2.7182817f, pow);
		}

		/// <summary>
		/// Normals gaussian function
		/// </summary>
		/// <param name="x">X value</param>
		/// <param name="sigma">sigma</param>
		/// <returns>
		/// A normal gaussian function returns values in the range [0..1(depending on x and the sigma value)] using x: f (x) = 1 / (sigma * sqrt (TWO_PI)) * e ^ {- X^2/2c ^ 2}.
		/// Parameters: c is the standard deviation value (affects curve width).
		/// </returns>
		public static float NormalGaussian(float x, float sigma)
		{
			// 6.2831855 is two pi, so a is the normalising factor 1 / (sigma * sqrt(2 pi)), making
			// the curve's area one.
			float a = 1.0f / (sigma * GameMath.Sqrt(6.2831855f));
			return Gaussian(x, a, 0.0f, sigma);
		}

		public static float VanDerCorput(int x)
		{
			uint bits = (uint)x;
			// Reverses the 32 bits in place: halves swap first, then ever smaller groups, so bit k
			// ends at bit 31 - k.
			bits = (bits << 16) | (bits >> 16);
			bits = (bits & 0x55555555) << 1 | (bits & 0xAAAAAAAA) >> 1;
			bits = (bits & 0x33333333) << 2 | (bits & 0xCCCCCCCC) >> 2;
			bits = (bits & 0x0F0F0F0F) << 4 | (bits & 0xF0F0F0F0) >> 4;
			bits = (bits & 0x00FF00FF) << 8 | (bits & 0xFF00FF00) >> 8;
			// 2.3283064365386963e-10 is 2^-32, mapping the reversed bits into [0, 1); e.g. index 1
			// reverses to 2^31 and yields 0.5.
			return bits * 2.3283064365386963e-10f;
		}

		public static IEnumerable<float> VanDerCorputSequence(int length)
		{
			return Enumerable.Range(0, length).Select(i => VanDerCorput(i));
		}

		public static IEnumerable<Vector2> HammersleySequence(int length)
		{
			// X is the index divided by length, so it lies in [0, 1); the radical inverse supplies
			// Y.
			return Enumerable.Range(0, length).Select(i => new Vector2((float)i / length, VanDerCorput(i)));
		}

		public static Vector3 HemisphereUniformMap(Vector2 uv)
		{
			Angle phi = uv.Y * Angle.Tau;
			// Taking cosTheta = 1 - u gives cosTheta uniform in (0, 1], which spreads points
			// uniformly over the hemisphere's area.
			float cosTheta = 1 - uv.X;
			float sinTheta = GameMath.Sqrt(1 - cosTheta * cosTheta);
			// The swizzle swaps Y and Z, so the hemisphere's pole lies along +Y instead of +Z.
			return new Vector3(GameMath.Cos(phi) * sinTheta, GameMath.Sin(phi) * sinTheta, cosTheta).Sizzle.XZY;
		}
	}
}
