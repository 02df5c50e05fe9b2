/*
 * Static easing equations used to animate a value over time. t is the elapsed time, b the start
 * value, c the total change and d the duration, so most functions return b at t = 0 and b + c at t
 * = d. Each class gives EaseIn, EaseOut and EaseInOut variants of one curve shape, and Linear
 * gives a single EaseNone. Tween calls the four-argument forms through EaseDelegate with (ratio,
 * 0, 1, 1) and scales the result itself. The `t /= d` style assignments only change the local
 * parameter copy, so every function is pure and depends only on its arguments.
 */
using System;

namespace Ixtarex.Engine.UI.Animation.Easing
{
    #region Back

    /// <summary>
    /// Equations for the Back class: easeIn, easeOut, easeInOut.
    /// </summary>
    public class Back
    { 
        /// <summary>
        /// Overshoots below b before moving toward b + c; s sets how far. With t = 0.5, d = 1, c =
        /// 1 and s = 1.70158: (2.70158 × 0.5 − 1.70158) × 0.25 = −0.0877, so the value is still
        /// below the start halfway through.
        /// </summary>
        public static Double EaseIn(Double t, Double b, Double c, Double d, Double s = 0)
        {
            // Zero stands for "use the default overshoot", so an explicit overshoot of exactly 0
            // cannot be requested through this overload.
            if (s == 0) s = 1.70158;
            return c * (t /= d) * t * ((s + 1) * t - s) + b;
        }

        /// <summary>
        /// A call with four arguments binds to this overload rather than to the optional-parameter
        /// one, and it matches EaseDelegate directly.
        /// </summary>
        public static Double EaseIn(Double t, Double b, Double c, Double d)
        {
            double s = 1.70158;
            return c * (t /= d) * t * ((s + 1) * t - s) + b;
        }
        
        /// <summary>
        /// Shifts t into [−1, 0] so the curve passes b + c and then settles back onto it at t = d.
        /// </summary>
        public static Double EaseOut(Double t, Double b, Double c, Double d, Double s = 0)
        {
            if (s == 0) s = 1.70158;
            return c * ((t = t / d - 1) * t * ((s + 1) * t + s) + 1) + b;
        }
        
        public static Double EaseOut(Double t, Double b, Double c, Double d)
        {
            Double s = 1.70158;
            return c * ((t = t / d - 1) * t * ((s + 1) * t + s) + 1) + b;
        }
        
        /// <summary>
        /// The first half uses the EaseIn shape on doubled time and the second half uses the
        /// EaseOut shape. In both halves s is scaled by 1.525 (1.70158 × 1.525 = 2.5949) to get a
        /// larger overshoot.
        /// </summary>
        public static Double EaseInOut(Double t, Double b, Double c, Double d, Double s = 0)
        {
            if (s == 0) s = 1.70158;
            // After dividing, t runs from 0 to 2. Values below 1 are in the first half.
            if ((t /= d / 2) < 1)
            {
                var c2 = c / 2;
                var t2 = t * t;
                var s2 = s *= 1.525;
                return c2 * (t2 * ((s2 + 1) * t - s2)) + b;
            }
            var c3 = c / 2;
            // Moves t into [−1, 0] for the second half. t3 and t both hold that shifted value.
            var t3 = t -= 2;
            var t4 = t3 * t;
            var s3 = s *= 1.525;
            return c3 * (t4 * ((s3 + 1) * t + s3) + 2) + b;
        }

        public static Double EaseInOut(Double t, Double b, Double c, Double d)
        {
            Double s = 1.70158;
            if ((t /= d / 2) < 1)
            {
                var c2 = c / 2;
                var t2 = t * t;
                var s2 = s *= 1.525;
                return c2 * (t2 * ((s2 + 1) * t - s2)) + b;
            }
            var c3 = c / 2;
            var t3 = t -= 2;
            var t4 = t3 * t;
            var s3 = s *= 1.525;
            return c3 * (t4 * ((s3 + 1) * t + s3) + 2) + b;
        }
    }

    #endregion

    #region Bounce

    /// <summary>
    /// Equations for the Bounce class: easeIn, easeOut, easeInOut.
    /// </summary>
    public class Bounce
    { 
        /// <summary>
        /// Mirrors EaseOut in time. At t = 0, EaseOut(d) returns c, so the result is b. At t = d,
        /// EaseOut(0) returns 0, so the result is b + c.
        /// </summary>
        public static Double EaseIn(Double t, Double b, Double c, Double d)
        {
            return c - EaseOut(d - t, 0, c, d) + b;
        }

		public static Double EaseOut(Double t, Double b, Double c, Double d)
        {
            // Splits t/d into four parabolic arcs at 1/2.75, 2/2.75 and 2.5/2.75. 7.5625 is 2.75²,
            // so the first arc reaches exactly c at t/d = 1/2.75. Each later arc is centred on its
            // segment and dips to .75, .9375 and .984375 of c. For example, t/d = 0.5 gives 7.5625
            // × (−0.04545)² + .75 = 0.7656 of c.
            return (t = t / d) < (1 / 2.75) ? c * (7.5625 * t * t) + b : t < (2 / 2.75) ? c * (7.5625 * (t -= (1.5 / 2.75)) * t + .75) + b : t < (2.5 / 2.75) ? c * (7.5625 * (t -= (2.25 / 2.75)) * t + .9375) + b : c * (7.5625 * (t -= (2.625 / 2.75)) * t + .984375) + b;
        }
        
        public static Double EaseInOut(Double t, Double b, Double c, Double d)
        {
            // Runs EaseIn over double speed for the first half and EaseOut for the second half.
            // Each half is scaled by .5, and the second half is offset by c/2.
            return t < d / 2 ? EaseIn(t * 2, 0, c, d) * .5 + b : EaseOut(t * 2 - d, 0, c, d) * .5 + c * .5 + b;
        }	
    }

    #endregion

    #region Circular

    /// <summary>
    /// Equations for the Circular class: easeIn, easeOut, easeInOut.
    /// </summary>
    public class Circular
    {
        /// <summary>
        /// Gives b + c·(1 − √(1 − (t/d)²)). t must stay within [0, d], because outside it Math.Sqrt
        /// receives a negative number and returns NaN.
        /// </summary>
        public static Double EaseIn(Double t, Double b, Double c, Double d)
        {
            return -c * ((Double)Math.Sqrt(1 - (t /= d) * t) - 1) + b;
        }

        public static Double EaseOut(Double t, Double b, Double c, Double d)
        {
            return c * ((Double)Math.Sqrt(1 - (t = t / d - 1) * t)) + b;
        }
        
        public static Double EaseInOut(Double t, Double b, Double c, Double d)
        {
            // With t/(d/2) below 1, the first half follows a quarter circle up to c/2. The second
            // half shifts t by −2 and mirrors it.
            if ((t /= d / 2) < 1) return -c / 2 * ((Double)Math.Sqrt(1 - t * t) - 1) + b;
            return c / 2 * ((Double)Math.Sqrt(1 - (t -= 2) * t) + 1) + b;
        }
    }

    #endregion

    #region Cubic

    /// <summary>
    /// Equations for the Cubic class: easeIn, easeOut, easeInOut.
    /// </summary>
    public class Cubic
    { 
        public static Double EaseIn(Double t, Double b, Double c, Double d)
        {
            // Returns b + c·(t/d)³. For example, t/d = 0.5 gives 0.125 of c.
            return c * (t /= d) * t * t + b;
        }

        public static Double EaseOut(Double t, Double b, Double c, Double d)
        {
            // Shifts t/d into [−1, 0] so the cube rises quickly at first and flattens to exactly c
            // at t = d.
            return c * ((t = t / d - 1) * t * t + 1) + b;
        }
        
        /// <summary>
        /// At t = d/2, t becomes 1 and takes the second branch: ((1 − 2)³ + 2) × c/2 = c/2, so both
        /// halves meet at the midpoint.
        /// </summary>
        public static Double EaseInOut(Double t, Double b, Double c, Double d)
        {
            if ((t /= d / 2) < 1)
            {
                return c / 2 * t * t * t + b;
            }
            return c / 2 * ((t -= 2) * t * t + 2) + b;
        }
    }

    #endregion

    #region Elastic

    /// <summary>
    /// Equations for the Elastic class: easeIn, easeOut, easeInOut.
    /// </summary>
    public class Elastic
    {
        /// <summary>
        /// A sine wave whose amplitude grows as 2^(10(t/d − 1)). a is the amplitude and p the
        /// period, and a 0 for either selects the default. The exact checks return b at t = 0 and b
        /// + c at t = d without running the formula.
        /// </summary>
        public static Double EaseIn(Double t, Double b, Double c, Double d, Double a, Double p)
        {
            if (t == 0) return b; if ((t /= d) == 1) return b + c; if (p == 0) p = d * .3;
            Double s;
            // When the amplitude is unset or smaller than |c|, it is raised to c, and the phase
            // p/4 makes the wave land on its end value. A larger amplitude uses an arcsine phase,
            // which needs |c/a| ≤ 1, and this branch guarantees that.
            if (a == 0 || a < Math.Abs(c))
            {
                a = c;
                s = p / 4;
            }
            else
            {
                s = p / (2 * Math.PI) * (Double)Math.Asin(c / a);
            }
            return -(a * (Double)Math.Pow(2, 10 * (t -= 1)) * (Double)Math.Sin((t * d - s) * (2 * Math.PI) / p)) + b;
        }

        /// <summary>
        /// Passing 0 for both a and p selects the default amplitude and the default period of
        /// 0.3·d.
        /// </summary>
        public static Double EaseIn(Double t, Double b, Double c, Double d)
        {
            return EaseIn(t, b, c, d, 0, 0);
        }
        
        /// <summary>
        /// The mirror of EaseIn. The oscillation around b + c decays as 2^(−10·t/d).
        /// </summary>
        public static Double EaseOut(Double t, Double b, Double c, Double d, Double a, Double p)
        {
            if (t == 0) return b; if ((t /= d) == 1) return b + c; if (p == 0) p = d * .3;
            Double s;
            if (a == 0 || a < Math.Abs(c))
            {
                a = c;
                s = p / 4;
            }
            else
            {
                s = p / (2 * Math.PI) * (Double)Math.Asin(c / a);
            }
            return (a * (Double)Math.Pow(2, -10 * t) * (Double)Math.Sin((t * d - s) * (2 * Math.PI) / p) + c + b);
        }
        
        public static Double EaseOut(Double t, Double b, Double c, Double d)
        {
            return EaseOut(t, b, c, d, 0, 0);
        }
        
        public static Double EaseInOut(Double t, Double b, Double c, Double d, Double a, Double p)
        {
            // t is rescaled to [0, 2], so the end test compares against 2. The default period is
            // widened to d·0.45.
            if (t == 0) return b; if ((t /= d / 2) == 2) return b + c; if (p == 0) p = d * (.3 * 1.5);
            Double s;
            if (a == 0 || a < Math.Abs(c))
            {
                a = c;
                s = p / 4;
            }
            else
            {
                s = p / (2 * Math.PI) * (Double)Math.Asin(c / a);
            }
            // Below 1, the growing oscillation is halved. Otherwise the decaying one is halved and
            // offset to end at b + c.
            if (t < 1) return -.5 * (a * (Double)Math.Pow(2, 10 * (t -= 1)) * (Double)Math.Sin((t * d - s) * (2 * Math.PI) / p)) + b;
            return a * (Double)Math.Pow(2, -10 * (t -= 1)) * (Double)Math.Sin((t * d - s) * (2 * Math.PI) / p) * .5 + c + b;
        }
        
        public static Double EaseInOut(Double t, Double b, Double c, Double d)
        {
            return EaseInOut(t, b, c, d, 0, 0);
        }
    }

    #endregion

    #region Exponential

    /// <summary>
    /// Equations for the Exponential class: easeIn, easeOut, easeInOut.
    /// </summary>
    public class Exponential
    { 
        public static Double EaseIn(Double t, Double b, Double c, Double d)
        {
            // Returns exactly b at t = 0, because the formula alone would give b + c·2^(−10) = b +
            // 0.000977·c there.
            return t == 0 ? b : c * (Double)Math.Pow(2, 10 * (t / d - 1)) + b;
        }

        public static Double EaseOut(Double t, Double b, Double c, Double d)
        {
            // Returns exactly b + c at t = d, because 1 − 2^(−10) would otherwise leave the value
            // 0.000977·c short.
            return t == d ? b + c : c * (-(Double)Math.Pow(2, -10 * t / d) + 1) + b;
        }
        
        public static Double EaseInOut(Double t, Double b, Double c, Double d)
        {
            if (t == 0) return b;
            if (t == d) return b + c;
            // The first half uses 2^(10(t−1)) scaled by c/2. The second half pre-decrements t and
            // uses the decaying mirror, reaching c/2 + c/2 at t = 2.
            if ((t /= d / 2) < 1) return c / 2 * (Double)Math.Pow(2, 10 * (t - 1)) + b;
            return c / 2 * (-(Double)Math.Pow(2, -10 * --t) + 2) + b;
        }
    }

    #endregion
    
    #region Linear

    /// <summary>
    /// Equations for the Linear class: easeNone.
    /// </summary>
    public class Linear
    {
        public static Double EaseNone(Double t, Double b, Double c, Double d)
        {
            // Moves at a constant rate. For example, t = 250, d = 1000, b = 10 and c = 100 give
            // 35.
            return c * t / d + b;
        }
    }

    #endregion

    #region Quadratic

    /// <summary>
    /// Equations for the Quadratic class: easeIn, easeOut, easeInOut.
    /// </summary>
    public class Quadratic
    { 
        public static Double EaseIn(Double t, Double b, Double c, Double d)
        {
            return c * (t /= d) * t + b;
        }

        public static Double EaseOut(Double t, Double b, Double c, Double d)
        {
            // Returns b + c·(t/d)(2 − t/d). For example, t/d = 0.5 gives 0.75 of c.
            return -c * (t /= d) * (t - 2) + b;
        }
        
        public static Double EaseInOut(Double t, Double b, Double c, Double d)
        {
            if ((t /= d / 2) < 1) return c / 2 * t * t + b;
            // Pre-decrements the rescaled t. For t = 1.5, t becomes 0.5, then 0.5 × (−1.5) − 1 =
            // −1.75, and −c/2 × −1.75 = 0.875·c.
            return -c / 2 * ((--t) * (t - 2) - 1) + b;
        }
    }

    #endregion

    #region Quartic

    /// <summary>
    /// Equations for the Quartic class: easeIn, easeOut, easeInOut.
    /// </summary>
    public class Quartic
    { 
        public static Double EaseIn(Double t, Double b, Double c, Double d)
        {
            return c * (t /= d) * t * t * t + b;
        }

        public static Double EaseOut(Double t, Double b, Double c, Double d)
        {
            // Shifts t/d into [−1, 0]. Negating (t⁴ − 1) makes the value rise from b to b + c.
            return -c * ((t = t / d - 1) * t * t * t - 1) + b;
        }
        
        public static Double EaseInOut(Double t, Double b, Double c, Double d)
        {
            // Each half covers c/2, and they meet at the rescaled t = 1 with value b + c/2.
            if ((t /= d / 2) < 1) return c / 2 * t * t * t * t + b;
            return -c / 2 * ((t -= 2) * t * t * t - 2) + b;
        }
    }

    #endregion

    #region Quintic

    /// <summary>
    /// Equations for the Quintic class: easeIn, easeOut, easeInOut.
    /// </summary>
    public class Quintic
    { 
        public static Double EaseIn(Double t, Double b, Double c, Double d)
        {
            return c * (t /= d) * t * t * t * t + b;
        }

        public static Double EaseOut(Double t, Double b, Double c, Double d)
        {
            // Shifts t/d into [−1, 0]. The odd power keeps the sign, so adding 1 ends exactly at
            // c.
            return c * ((t = t / d - 1) * t * t * t * t + 1) + b;
        }
        
        public static Double EaseInOut(Double t, Double b, Double c, Double d)
        {
            // Uses the same half-split as Cubic.EaseInOut with fifth powers, so the curve is
            // steeper around the midpoint.
            if ((t /= d / 2) < 1) return c / 2 * t * t * t * t * t + b;
            return c / 2 * ((t -= 2) * t * t * t * t + 2) + b;
        }
    }

    #endregion

    #region Sine

    /// <summary>
    /// Equations for the Sine class: easeIn, easeOut, easeInOut.
    /// </summary>
    public class Sine
    { 
        public static Double EaseIn(Double t, Double b, Double c, Double d)
        {
            // Computes c·(1 − cos(πt/2d)) + b, which covers a quarter cosine wave from b to b + c.
            return -c * (Double)Math.Cos(t / d * (Math.PI / 2)) + c + b;
        }

        public static Double EaseOut(Double t, Double b, Double c, Double d)
        {
            return c * (Double)Math.Sin(t / d * (Math.PI / 2)) + b;
        }
        
        /// <summary>
        /// Covers half a cosine period. At t = d/2, cos(π/2) = 0, so the value is b + c/2.
        /// </summary>
        public static Double EaseInOut(Double t, Double b, Double c, Double d)
        {
            return -c / 2 * ((Double)Math.Cos(Math.PI * t / d) - 1) + b;
        }
    }

    #endregion
}
