using System;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Cubic Bezier curve.
    /// </summary>
    /// <remarks>
    /// Uses the same convetion as in CSS.
    /// </remarks>
    public class CubicBezier
    {
        private const float Epsilon = 1e-5f;

        /// <summary>
        /// Initializes a new instance of the <see cref="CubicBezier"/> class.
        /// </summary>
        public CubicBezier()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CubicBezier"/> class.
        /// </summary>
        /// <param name="p0">The p0.</param>
        /// <param name="p1">The p1.</param>
        /// <param name="p2">The p2.</param>
        /// <param name="p3">The p3.</param>
        public CubicBezier(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3)
        {
            this.P0 = p0;
            this.P1 = p1;
            this.P2 = p2;
            this.P3 = p3;
        }
        
        /// <summary>
        /// Gets the first "static" point in the curve.
        /// </summary>
        /// <value>
        /// The point p0.
        /// </value>
        public Vector2 P0 { get; set; }
        /// <summary>
        /// Gets the first "control" point in the curve.
        /// </summary>
        /// <value>
        /// The point p1.
        /// </value>
        public Vector2 P1 { get; set; }
        /// <summary>
        /// Gets the second "control" point in the curve.
        /// </summary>
        /// <value>
        /// The point p2.
        /// </value>
        public Vector2 P2 { get; set; }
        /// <summary>
        /// Gets the second "static" point in the curve.
        /// </summary>
        /// <value>
        /// The point p3.
        /// </value>
        public Vector2 P3 { get; set; }

        /// <summary>
        /// Gets the point in the curve for t.
        /// </summary>
        /// <param name="t">The t.</param>
        /// <returns>The curve point [0..1].</returns>
        public Vector2 GetValue(float t)
        {
            float t2 = (t * t);
            float t3 = (t2 * t);
            float mt = 1 - t;
            float mt2 = (mt * mt);
            float mt3 = (mt2 * mt);
            // This is the Bernstein form; a t outside [0, 1] extrapolates beyond P0 and P3.
            return P0 * mt3 + P1 * 3 * mt2 * t + P2 * 3 * mt * t2 + P3 * t3;
        }

        /// <summary>
        /// Gets the derivative (tangent) in the curve for t.
        /// </summary>
        /// <param name="t">The t.</param>
        /// <returns>The curve tangent in the point [0..1].</returns>
        public Vector2 GetTangentValue(float t)
        {
            // This is the derivative of GetValue with respect to t and is not normalised; at t = 0
            // it equals 3 (P1 - P0).
            return 3 * (1 - t) * (1 - t) * (P1 - P0) + 6 * (1 - t) * t * (P2 - P1) + 3 * t * t * (P3 - P2);
        }

        /// <summary>
        /// Gets the y for a given x.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <returns>The corresponding y, for the given x, in the curve.</returns>
        public float GetY(float x)
        {
            float t;

            // Exact matches at the endpoints skip the solver and its rounding.
            if (x == P0.X)
            {
                t = 0;
            }
            else if (x == P3.X)
            {
                t = 1;
            }
            else
            {
                // These are the power-basis coefficients of x(t) - x, so SolveCubic finds the t
                // where a t^3 + b t^2 + c t + d = 0.
                float a = -P0.X + 3 * P1.X - 3 * P2.X + P3.X;
                float b = 3 * P0.X - 6 * P1.X + 3 * P2.X;
                float c = -3 * P0.X + 3 * P1.X;
                float d = P0.X - x;

                t = SolveCubic(a, b, c, d);
            }

            // If no root lies in [0, 1], t is NaN and so is the result.
            return Cubed(1 - t) * P0.Y +
                3 * t * Squared(1 - t) * P1.Y +
                3 * Squared(t) * (1 - t) * P2.Y +
                Cubed(t) * P3.Y;
        }

        private static float SolveCubic(float a, float b, float c, float d)
        {
            // With no cubic term the equation is quadratic, and dividing by a near-zero a would
            // blow up.
            if (GameMath.FPEqual(a, 0, CubicBezier.Epsilon))
            {
                return CubicBezier.SolveQuadratic(b, c, d);
            }

            // A d near zero means x sits at P0.X, so t = 0 is a root.
            if (GameMath.FPEqual(d, 0, CubicBezier.Epsilon))
            {
                return 0;
            }

            b /= a;
            c /= a;
            d /= a;

            // After dividing by a, this is Cardano's form. A discriminant above zero gives one
            // real root, one near zero gives repeated roots, and one below zero gives three real
            // roots through the trigonometric form.
            float p = (3 * c - Squared(b)) / 9;
            float q = (-27 * d + b * (9 * c - 2 * Squared(b))) / 54;
            float discriminant = Cubed(p) + Squared(q);

            float tb = b / 3;
            // This test comes before the near-zero check, so a positive discriminant smaller than
            // Epsilon still takes the one-root path.
            if (discriminant > 0)
            {
                float tq = q + (float)Math.Sqrt(discriminant);
                // A signed cube root is needed because Math.Pow returns NaN for a negative base
                // with a fractional exponent.
                tq = tq < 0 ? -CubicRoot(-tq) : CubicRoot(tq);

                float tr = q - (float)Math.Sqrt(discriminant);
                tr = tr < 0 ? -CubicRoot(-tr) : CubicRoot(tr);

                float t = -tb + tq + tr;
                // Only the first root found in [0, 1] is returned, and the remaining roots are not
                // tried.
                if (t >= 0 && t <= 1)
                {
                    return t;
                }
            }
            else if (GameMath.FPEqual(discriminant, 0, CubicBezier.Epsilon))
            {
                float tr = q < 0 ? -CubicRoot(-q) : CubicRoot(q);

                float t = -tb + 2 * tr;
                if (t >= 0 && t <= 1)
                {
                    return t;
                }

                t = -(tr + tb);
                if (t >= 0 && t <= 1)
                {
                    return t;
                }
            }
            else
            {
                p = -p;
                float trCub = p * p * p;
                trCub = (float)Math.Acos(q / (float)Math.Sqrt(trCub));
                float trSqrt = 2 * (float)Math.Sqrt(p);

                float t = -tb + trSqrt * (float)Math.Cos(trCub / 3d);
                // A slack of 1e-6 keeps roots that rounding pushed just past 0 or 1. The returned
                // t may then lie slightly outside [0, 1].
                if (t >= -1e-6f && t <= 1.000001f)
                {
                    return t;
                }

                t = -tb + trSqrt * (float)Math.Cos((trCub + 2 * Math.PI) / 3);
                if (t >= -1e-6f && t <= 1.000001f)
                {
                    return t;
                }

                t = -tb + trSqrt * (float)Math.Cos((trCub + 4 * Math.PI) / 3);
                if (t >= -1e-6f && t <= 1.000001f)
                {
                    return t;
                }
            }

            return Single.NaN;
        }

        private static float SolveQuadratic(float a, float b, float c)
        {
            // With no square term either the equation is linear, as for x1 = 1/3 and x2 = 2/3.
            if (GameMath.FPEqual(a, 0, CubicBezier.Epsilon))
            {
                float tl = -c / b;
                return (tl >= 0 && tl <= 1) ? tl : Single.NaN;
            }

            // A negative discriminant makes Sqrt return NaN, every range test then fails, and NaN
            // is returned.
            float t = (-b + (float)Math.Sqrt(Squared(b) - 4f * a * c)) / (2f * a);
            if (t >= 0 && t <= 1)
            {
                return t;
            }

            t = (-b - (float)Math.Sqrt(Squared(b) - 4f * a * c)) / (2f * a);
            if (t >= 0 && t <= 1)
            {
                return t;
            }

            return Single.NaN;
        }
        
        private static float Squared(float f)
        {
            return f * f;
        }

        private static float Cubed(float f)
        {
            return f * f * f;
        }

        private static float CubicRoot(float f)
        {
            return (float)Math.Pow(f, 1.0 / 3);
        }
    }
}
