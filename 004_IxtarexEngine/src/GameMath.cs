using System;
using System.Linq;

namespace Ixtarex.Engine {
    using Mathf = GameMath;

    /// <summary>
    /// Static math helpers class.
    /// </summary>
    public class GameMath {
        /// <summary>
        /// A representation of 2*pi.
        /// </summary>
        public const float Tau = 6.2831855f;

        /// <summary>
        /// A representation of pi.
        /// </summary>
        public const float Pi = 3.1415927f;

        /// <summary>
        /// A representation of e.
        /// </summary>
        /// <remarks>[2.7182817f]</remarks>
        public const float E = 2.7182817f;

        /// <summary>
        /// A small floating-point value used for float-point value comparissons between
        /// floats who are very close of each other when there is an error margin.
        /// </summary>
        public const float Epsilon = 0.000001f;

        public const float Deg2Rad = 0.017453292f;

        public const float Rad2Deg = 57.2957764f;

        public static float Abs(float f) {
            return Math.Abs(f);
        }

        public static int Abs(int a) {
            return Math.Abs(a);
        }

        public static int Sign(float f) {
            return Math.Sign(f);
        }

        public static int Sign(int a) {
            return Math.Sign(a);
        }

        /// <summary>
        /// Returns the sign of the specified value, dictacting 1 for all non-negative numbers.
        /// </summary>
        /// <param name="f"></param>
        /// <returns></returns>
        public static int SignNonZero(float f) {
            return f >= 0 ? 1 : -1;
        }

        /// <summary>
        /// Returns the sign of the specified value, dictacting 1 for all non-negative numbers.
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public static int SignNonZero(int a) {
            return a >= 0 ? 1 : -1;
        }

        public static float Ceil(float f) {
            return (float) Math.Ceiling(f);
        }

        /// <summary>
        /// Rounds to the bigger integer.
        /// </summary>
        /// <param name="f"></param>
        /// <returns></returns>
        public static int CeilInt(float f) {
            return (int)Math.Ceiling(f);
        }

        public static float Floor(float f) {
            return (float) Math.Floor(f);
        }

        /// <summary>
        /// Rounds to the smaller integer.
        /// </summary>
        /// <param name="f"></param>
        /// <returns></returns>
        public static int FloorInt(float f) {
            return (int)Math.Floor(f);
        }

        public static float Round(float f) {
            return (float) Math.Round(f, MidpointRounding.AwayFromZero);
        }

        public static Vector3 Round(Vector3 v) {
            return new Vector3(
                (float) Math.Round(v.X, MidpointRounding.AwayFromZero),
                (float) Math.Round(v.Y, MidpointRounding.AwayFromZero),
                (float) Math.Round(v.Z, MidpointRounding.AwayFromZero));
        }

        public static int RoundInt(float f) {
            return (int) Math.Round(f, MidpointRounding.AwayFromZero);
        }


        public static float RoundToSignificant(float number, int n, int b = 10) {
            // Zero has no logarithm, so it is answered directly before the log call.
            if (number == 0) return 0;
            // Magnitude is taken so the log is defined for negatives; the ceiling gives the digit
            // count above the point in base b, e.g. 1234 in base 10 gives 4.
            double a = Math.Ceiling(Math.Log(number < 0 ? -number : number, b));
            // Power is how far to shift so exactly n digits sit left of the point; with n = 2 and
            // 1234, power is -2.
            int power = n - (int)a;
            double g = Math.Pow(b, power);

            // Rounding happens on the shifted value and is cast to long before shifting back, so
            // 1234 * 0.01 = 12.34 rounds to 12 and returns 1200. Shifted values beyond the long
            // range do not survive the cast.
            return (float) ((long) Math.Round(number * g, MidpointRounding.AwayFromZero) / g);
        }

        public static float Min(float a, float b) {
            return Math.Min(a, b);
        }

        public static int Min(int a, int b) {
            return Math.Min(a, b);
        }

        public static float Min(params float[] list) {
            return list.Min();
        }

        public static float Max(float a, float b) {
            return Math.Max(a, b);
        }

        public static int Max(int a, int b) {
            return Math.Max(a, b);
        }

        public static float Max(params float[] list) {
            return list.Max();
        }

        public static float Clamp01(float f) {
            return Math.Min(1, Math.Max(0, f));
        }

        public static float Clamp(float f, float min, float max) {
            return Math.Min(max, Math.Max(min, f));
        }

        public static int Clamp(int f, int min, int max) {
            return Math.Min(max, Math.Max(min, f));
        }

        public static float Modf(float f, out float integral) {
            // The cast truncates toward zero, so the fraction keeps the sign of f: -2.75 gives
            // integral -2 and returns -0.75.
            return f - (integral = (int)f);
        }

        public static float Modf(float f, out int integral) {
            return f - (integral = (int)f);
        }

        public static float Sqrt(float f) {
            return (float) Math.Sqrt(f);
        }

        public static bool FPEqual(float a, float b) {
            // The tolerance scales with the larger magnitude but never drops below Epsilon itself,
            // so near zero this is an absolute test and for large values a relative one.
            return Math.Abs(a - b) < Epsilon * Math.Max(1, (Math.Max(Math.Abs(a), Math.Abs(b))));
        }

        public static bool FPEqual(float a, float b, float epsilon) {
            return Math.Abs(a-b) < epsilon *  Math.Max(1, (Math.Max(Math.Abs(a), Math.Abs(b))));
        }

        public static float Pow(float f, float power) {
            return (float)Math.Pow(f, power);
        }

        public static float PowE(float power)
        {
            return (float)Math.Exp(power);
        }

        public static float Pow2(float value)
        {
            return value * value;
        }

        public static float Log(float f, float logBase) {
            return (float)Math.Log(f, logBase);
        }

        public static float LogE(float f) {
            return (float)Math.Log(f);
        }

        public static bool IsPowerOfTwo(int x) {
            // A power of two has a single set bit, so clearing the lowest set bit leaves zero;
            // zero itself is excluded explicitly.
            return (x != 0) && ((x & (x - 1)) == 0);
        }

        public static int Roundup2powerOfTwo(int v) {
            int roundUp;
            // Doubles until reaching v, so any v of 1 or less returns 1. A v above the largest
            // positive power of two makes the shift overflow to a negative value and the loop
            // never ends.
            for (roundUp = 1; roundUp < v; roundUp <<= 1) ;
            return roundUp;
        }

        public static int Rounddown2powerOfTwo(int v) {
            int roundUp;
            int roundDown;
            // roundDown trails roundUp by one doubling, so it ends as the largest power of two not
            // above v; v below 1 returns 1.
            for (roundDown = roundUp = 1; roundUp <= v; roundUp <<= 1)
                roundDown = roundUp;
            return roundDown;
        }

        public static float Sin(Angle a) {
            return (float)Math.Sin(a.radians);
        }

        public static float Cos(Angle a) {
            return (float)Math.Cos(a.radians);
        }

        public static float Tan(Angle a) {
            return (float)Math.Tan(a.radians);
        }

        public static Angle Asin(float f) {
            return Angle.FromRadians((float)Math.Asin(f));
        }

        public static Angle Acos(float f) {
            return Angle.FromRadians((float)Math.Acos(f));
        }

        public static Angle Atan(float f) {
            return Angle.FromRadians((float)Math.Atan(f));
        }

        public static Angle Atan2(float y, float x) {
            return Angle.FromRadians((float)Math.Atan2(y, x));
        }

        public static float Sinh(Angle a) {
            return (float)Math.Sinh(a.radians);
        }

        public static float Cosh(Angle a) {
            return (float)Math.Cosh(a.radians);
        }

        public static Angle Abs(Angle a) {
            return Angle.FromRadians(Math.Abs(a.radians));
        }

        public static float Tanh(Angle a) {
            return (float)Math.Tanh(a.radians);
        }

        public static bool IsInsideCone(Vector3 target, Vector3 coneApex, Vector3 centerOfBase, Angle halfAperture) {
            // Both vectors point from the target and from the base center back toward the apex, so
            // their dot product is positive when the target lies on the base side of the apex.
            var vertexToTarget = coneApex - target;
            var f = vertexToTarget.LengthSq;
            var vertexToBaseCenter = coneApex - centerOfBase;
            var h = vertexToBaseCenter.LengthSq;
            var num = vertexToTarget.Dot(vertexToBaseCenter);
            
            // A projection at or beyond the squared axis length means the target is past the base
            // plane, so the cone is treated as finite.
            if (num >= h)
                return false;

            // Compares the cosine of the angle between target and axis against the half aperture
            // without normalizing: dot > cos(half) * |v||h|, using one square root of the product
            // of squared lengths.
            return (num > (Cos(halfAperture) * Sqrt(f * h)));
        }

        public static float Lerp(float a, float b, float f) {
            return a + (b - a) * f;
        }

        public static float LerpClamped(float a, float b, float f)
        {
            // The result is clamped between a and b whichever is larger, so f outside 0..1 cannot
            // overshoot either end.
            return a <= b ? Clamp(Lerp(a, b, f), a, b) : Clamp(Lerp(a, b, f), b, a);
        }

        public static Vector2 Lerp(Vector2 a, Vector2 b, float f) {
            return a + (b - a) * f;
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float f) {
            return a + (b - a) * f;
        }

        public static float SmoothStep(float f) {
            f = Clamp01(f);
            var ff = f*f;
            var fff = ff*f;
            // Cubic 3f^2 - 2f^3 has zero slope at 0 and 1; the input is clamped first so the
            // output stays in 0..1.
            return 3*ff - 2*fff;
        }

        public static float SmootherStep(float f)
        {
            f = Clamp01(f);
            // Here ff holds f^3, fff f^4 and ffff f^5, giving 6f^5 - 15f^4 + 10f^3 with zero first
            // and second derivatives at both ends.
            var ff = f * f * f;
            var fff = ff * f;
            var ffff = fff * f;
            return 6 * (ffff) - 15 * (fff) + 10 * (ff);
        }

        /// <summary>
        /// Provides a very simple spring-damper effect in the one-dimensional space, for a target in constant movement
        /// and with a slowly-moving target.
        /// </summary>
        /// <param name="current">The current vallue we wish to ease towards the target.</param>
        /// <param name="target">The target.</param>
        /// <param name="currentVelocity">The current velocity of the damper system, which will be modified depending
        /// on the <paramref name="smoothTime"/>, <paramref name="deltaTime" /> and <paramref name="maxSpeed"/> of the system.</param>
        /// <param name="maxSpeed">The maximum allowed speed for the movement.</param>
        /// <param name="deltaTime">The time span since the last call.</param>
        /// <param name="smoothTime">A value proportional to the amount of time it should take to reach the target when it is not moving.</param>
        /// <returns>The new value ammended to ease towards the target.</returns>
        /// <remarks>Mimics the functionality of Unity3D's SmoothDamp method.</remarks>
        public static float SmoothDamp(float current, float target, ref float currentVelocity, Time smoothTime, Time deltaTime, float maxSpeed) {
            // A near-zero smooth time would divide by zero below, so the value instead moves
            // straight toward the target at no more than maxSpeed per second.
            if (smoothTime.Seconds < GameMath.Epsilon) {
                float difference = maxSpeed*deltaTime.Seconds;
                float val2 = current + GameMath.Clamp(target - current, -difference, difference);
                // Velocity is derived from the step taken; a near-zero delta time would divide by
                // zero, so velocity is reset to zero.
                currentVelocity = deltaTime.Seconds > GameMath.Epsilon ? (val2 - current) / deltaTime.Seconds : 0.0f;
                return val2;
            }
            // omega is the spring's angular frequency, chosen so the system settles in roughly
            // smoothTime.
            float omega = 2f / smoothTime.Seconds;
            float x = omega * deltaTime.Seconds;
            // Polynomial approximation of exp(-x) used as the per-step decay; x = 1 gives 1
            // / 2.715, close to 1 / e.
            float decay = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float offset = current - target;
            float maxOffset = maxSpeed * smoothTime.Seconds;
            // Limiting the offset to maxSpeed * smoothTime caps the speed the spring can reach
            // when starting far away.
            offset = Clamp(offset, -maxOffset, maxOffset);
            target = current - offset;
            float step = (currentVelocity + omega * offset) * deltaTime.Seconds;
            currentVelocity = (currentVelocity - omega * step) * decay;
            // The result is expressed relative to target, so the clamped offset rather than the
            // raw current is what decays.
            return target + (offset + step) * decay;
        }

        /// <summary>
        /// Provides a very simple spring-damper effect in the two-dimensional space, for a target in constant movement
        /// and with a slowly-moving target.
        /// </summary>
        /// <param name="current">The current vallue we wish to ease towards the target.</param>
        /// <param name="target">The target.</param>
        /// <param name="currentVelocity">The current velocity of the damper system, which will be modified depending
        /// on the <paramref name="smoothTime"/>, <paramref name="deltaTime" /> and <paramref name="maxSpeed"/> of the system.</param>
        /// <param name="maxSpeed">The maximum allowed speed for the movement.</param>
        /// <param name="deltaTime">The time span since the last call.</param>
        /// <param name="smoothTime">A value proportional to the amount of time it should take to reach the target when it is not moving.</param>
        /// <returns>The new coordinate ammended to ease towards the target.</returns>
        /// <remarks>Mimics the functionality of Unity3D's SmoothDamp method.</remarks>
        public static Vector2 SmoothDamp(Vector2 current, Vector2 target, ref Vector2 currentVelocity, Time smoothTime, Time deltaTime, float maxSpeed) {
            // Same fallback as the float form, limiting the step vector by length so direction is
            // preserved.
            if (smoothTime.Seconds < GameMath.Epsilon)
            {
                Vector2 val2 = current + Vector2.ClampLength(target - current, maxSpeed * deltaTime.Seconds);
                currentVelocity = deltaTime.Seconds > GameMath.Epsilon ? (val2 - current) / deltaTime.Seconds : Vector2.Zero;
                return val2;
            }
            float omega = 2f / smoothTime.Seconds;
            float x = omega * deltaTime.Seconds;
            float decay = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            Vector2 offset = current - target;
            float maxOffset = maxSpeed * smoothTime.Seconds;
            // The offset is limited by vector length rather than per axis, keeping its direction.
            offset = Vector2.ClampLength(offset, maxOffset);
            target = current - offset;
            Vector2 step = (currentVelocity + omega * offset) * deltaTime.Seconds;
            currentVelocity = (currentVelocity - omega * step) * decay;
            return target + (offset + step) * decay;
        }

        /// <summary>
        /// Provides a very simple spring-damper effect in the three-dimensional space, for a target in constant movement
        /// and with a slowly-moving target.
        /// </summary>
        /// <param name="current">The current vallue we wish to ease towards the target.</param>
        /// <param name="target">The target.</param>
        /// <param name="currentVelocity">The current velocity of the damper system, which will be modified depending
        /// on the <paramref name="smoothTime"/>, <paramref name="deltaTime" /> and <paramref name="maxSpeed"/> of the system.</param>
        /// <param name="maxSpeed">The maximum allowed speed for the movement.</param>
        /// <param name="deltaTime">The time span since the last call.</param>
        /// <param name="smoothTime">A value proportional to the amount of time it should take to reach the target when it is not moving.</param>
        /// <returns>The new coordinate ammended to ease towards the target.</returns>
        /// <remarks>Mimics the functionality of Unity3D's SmoothDamp method.</remarks>
        public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, Time smoothTime, Time deltaTime, float maxSpeed) {
            // Same fallback as the float form, limiting the step vector by length so direction is
            // preserved.
            if (smoothTime.Seconds < GameMath.Epsilon) {
                Vector3 val2 = current + Vector3.ClampLength(target - current, maxSpeed * deltaTime.Seconds);
                currentVelocity = deltaTime.Seconds > GameMath.Epsilon ? (val2 - current) / deltaTime.Seconds : Vector3.Zero;
                return val2;
            }
            float omega = 2f / smoothTime.Seconds;
            float x = omega * deltaTime.Seconds;
            float decay = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            Vector3 offset = current - target;
            float maxOffset = maxSpeed * smoothTime.Seconds;
            // The offset is limited by vector length rather than per axis, keeping its direction.
            offset = Vector3.ClampLength(offset, maxOffset);
            target = current - offset;
            Vector3 step = (currentVelocity + omega * offset) * deltaTime.Seconds;
            currentVelocity = (currentVelocity - omega * step) * decay;
            return target + (offset + step) * decay;
        }
    }
}
