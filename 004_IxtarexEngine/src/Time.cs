/*
 * Holds a duration as a single float count of milliseconds. Factory methods scale larger units up
 * to milliseconds, and the unit properties multiply by the matching reciprocal to convert back.
 * All arithmetic, comparison, equality and hashing act on that raw millisecond value.
 */
using System;

namespace Ixtarex.Engine {
    /// <summary>
    /// Represents a value of time, in milliseconds.
    /// </summary>
    public struct Time : IComparable<Time>, IEquatable<Time> {
        /// <summary>
        /// The only field, so every conversion passes through it. A float keeps whole milliseconds
        /// exact only up to 16,777,216 ms (about 4.66 hours); above that, the gap between
        /// neighbouring values grows.
        /// </summary>
        private float milliseconds;

        public static Time FromMilliseconds(float milliseconds) {
            return new Time(milliseconds);
        }

        public static Time FromSeconds(float seconds) {
            // For example, FromSeconds(1.5f) stores 1500.
            return new Time(seconds * 1000);
        }

        public static Time FromMinutes(float minutes) {
            return new Time(minutes * 60 * 1000);
        }

        public static Time FromHours(float hours) {
            return new Time(hours * 60 * 60 * 1000);
        }

        public static Time FromDays(float days) {
            // For example, FromDays(1) stores 86,400,000, which is past the range where every
            // whole millisecond is exact.
            return new Time(days * 24 * 60 * 60 * 1000);
        }

        /// <summary>
        /// Private, so callers must go through a factory that names the unit.
        /// </summary>
        private Time(float milliseconds) {
            this.milliseconds = milliseconds;
        }

        public static Time operator +(Time a, Time b) {
            return new Time(a.milliseconds + b.milliseconds);
        }

        public static Time operator -(Time a, Time b) {
            return new Time(a.milliseconds - b.milliseconds);
        }

        /// <summary>
        /// Untyped scaling.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static Time operator *(Time a, float b) {
            return new Time(b * a.milliseconds);
        }

        /// <summary>
        /// Untyped scaling.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static Time operator *(float a, Time b) {
            return new Time(a * b.milliseconds);
        }

        /// <summary>
        /// Untyped division.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static Time operator /(Time a, float b) {
            return new Time(a.milliseconds / b);
        }

        /// <summary>
        /// Division result is unitless.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static float operator /(Time a, Time b) {
            // For example, 1500 ms / 500 ms gives 3. Dividing by Zero follows float rules and
            // gives infinity or NaN, not an exception.
            return a.milliseconds / b.milliseconds;
        }

        /// <summary>
        /// Remainder is unitless.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static float operator %(Time a, Time b) {
            // Returns milliseconds as a bare float; for example, 1750 ms % 500 ms gives 250.
            return a.milliseconds % b.milliseconds;
        }

        public static Time operator -(Time a) {
            return new Time(-a.milliseconds);
        }

        public static bool operator >(Time a, Time b)
        {
            return a.milliseconds > b.milliseconds;
        }

        public static bool operator <(Time a, Time b) {
            return a.milliseconds < b.milliseconds;
        }

        public static bool operator >=(Time a, Time b) {
            return a.milliseconds >= b.milliseconds;
        }

        public static bool operator <=(Time a, Time b) {
            return a.milliseconds <= b.milliseconds;
        }

        public static bool operator ==(Time a, Time b) {
            // Uses exact float equality, and Equals relies on it. A NaN Time therefore never
            // equals itself.
            return a.milliseconds == b.milliseconds;
        }

        public static bool operator !=(Time a, Time b) {
            return a.milliseconds != b.milliseconds;
        }

        /// <summary>
        /// For example, value 7000 ms with min 0 and max 5000 ms returns max.
        /// </summary>
        public static Time Clamp(Time value, Time min, Time max) {
            if (value < min) {
                return min;
            } else if (value > max) {
                return max;
            } else {
                return value;
            }
        }

        public int CompareTo(Time other) {
            // float.CompareTo sorts NaN below every other value, unlike the < and > operators,
            // where any comparison with NaN is false.
            return milliseconds.CompareTo(other.milliseconds);
        }

        public override bool Equals(object other)
        {
            return other is Time && this == (Time)other;
        }

        public override int GetHashCode()
        {
            return milliseconds.GetHashCode();
        }

        public override string ToString()
        {
            return milliseconds.ToString() + " ms";
        }

        /// <summary>
        /// 0 milliseconds.
        /// </summary>
        public static Time Zero = Time.FromMilliseconds(0);

        public bool Equals(Time other) {
            return this == other;
        }

        public float Days
        {
            // The factor is 1 / 86,400,000, the number of milliseconds in a day.
            get { return milliseconds * 1.1574074074074074074074074074074E-8f; }
        }

        public float Hours
        {
            // The factor is 1 / 3,600,000.
            get { return milliseconds * 2.777777777777777777777777777777778E-7f; }
        }

        public float Minutes
        {
            // The factor is 1 / 60,000; for example, 90,000 ms gives 1.5.
            get { return milliseconds * 1.666666666666666666666666666666667E-5f; }
        }

        public float Seconds
        {
            // GameMath.SmoothDamp reads durations through this property.
            get { return milliseconds * 0.001f; }
        }

        public float Milliseconds
        {
            get { return milliseconds; }
        }
    }
}
