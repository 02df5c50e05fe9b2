using System;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Represents a vector with two coordinates.
    /// </summary>
    [FastAccess()]
    public partial struct Vector2
        : IEquatable<Vector2>, Ixtarex.Aspects.IFastAccess
    {
#pragma warning disable 1591

        /// <summary>The X component.</summary>
        public float X;

        /// <summary>The Y component.</summary>
        public float Y;

        /// <summary>A static NULL vector: (0,0).</summary>
        public static readonly Vector2 Zero = new Vector2(0, 0);

        /// <summary>A static unit vector: (1,1).</summary>
        public static readonly Vector2 One = new Vector2(1, 1);

        /// <summary>A static unit vector in the UP direction: (0,1).</summary>
        public static readonly Vector2 Up = new Vector2(0, 1);

        /// <summary>A static unit vector in the DOWN direction: (0,-1).</summary>
        public static readonly Vector2 Down = new Vector2(0, -1);

        /// <summary>A static unit vector in the RIGHT direction: (-1,0).</summary>
        public static readonly Vector2 Right = new Vector2(-1, 0);

        /// <summary>A static unit vector in the LEFT direction: (1, 0).</summary>
        public static readonly Vector2 Left = new Vector2(1, 0);

        /// <summary>A static vector with [NaN, Nan] values.</summary>
        public static readonly Vector2 NaN = new Vector2(float.NaN, float.NaN);

#pragma warning restore 1591

        /// <summary>
        /// The converter is attached at runtime through TypeDescriptor, so design-time and
        /// property-grid code that asks TypeDescriptor for a converter finds Vector2TypeConverter
        /// even though the struct carries no TypeConverter attribute.
        /// </summary>
        static Vector2()
        {
            // register the Type converter programmatically.
            System.ComponentModel.TypeDescriptor.AddAttributes(typeof(Vector2),
                new Attribute[] { new System.ComponentModel.TypeConverterAttribute(typeof(Vector2TypeConverter)) });
        }

        /// <summary>
        /// Each read returns a fresh Vector2Sizzle holding copies of X and Y, so writing to its
        /// fields never changes this vector.
        /// </summary>
        public Vector2Sizzle Sizzle
        {
            get
            {
                return new Vector2Sizzle { X = this.X, Y = this.Y };
            }
        }

        /// <summary>
        /// Returns a copy of this vector with a new 'up'
        /// </summary>
        /// <param name="up"></param>
        /// <returns></returns>
        public Vector2 WithUp(float up)
        {
            return new Vector2(this.X, up);
        }

        /// <summary>
        /// Returns a copy of this vector with a new 'down'
        /// </summary>
        /// <param name="down"></param>
        /// <returns></returns>
        public Vector2 WithDown(float down)
        {
            // Down is the negative Y axis, so the given amount is negated: WithDown(2) on (3, 5)
            // gives (3, -2).
            return new Vector2(this.X, -down);
        }

        /// <summary>
        /// Returns a copy of this vector with a new 'left'
        /// </summary>
        /// <param name="left"></param>
        /// <returns></returns>
        public Vector2 WithLeft(float left)
        {
            // Left is stored as negative X here, so WithLeft(4) on (3, 5) gives (-4, 5), while the
            // static Left field holds (1, 0).
            return new Vector2(-left, this.Y);
        }

        /// <summary>
        /// Returns a copy of this vector with a new 'right'
        /// </summary>
        /// <param name="right"></param>
        /// <returns></returns>
        public Vector2 WithRight(float right)
        {
            // The value is stored unchanged in X, so WithRight(4) on (3, 5) gives (4, 5), while
            // the static Right field holds (-1, 0).
            return new Vector2(right, this.Y);
        }

        /// <summary>
        /// Returns a copy of this vector with a new X component
        /// </summary>
        /// <param name="X">The new X.</param>
        /// <returns></returns>
        public Vector2 WithX(float X)
        {
            return new Vector2(X, this.Y);
        }

        /// <summary>
        /// Returns a copy of this vector with a new Y component
        /// </summary>
        /// <param name="Y">The new Y.</param>
        /// <returns></returns>
        public Vector2 WithY(float Y)
        {
            return new Vector2(this.X, Y);
        }

        /// <summary>
        /// This is the same as the WithY method.
        /// However, using WithZ makes it easier to convert apps from x,y,z
        /// </summary>
        /// <param name="Z">The new Z.</param>
        /// <returns></returns>
        public Vector2 WithZ(float Z)
        {
            return new Vector2(this.X, Z);
        }

        /// <summary>
        /// Get the length (magnitude) of the vector.
        /// </summary>
        public float Length
        {
            get { return GameMath.Sqrt(X * X + Y * Y); }
        }

        /// <summary>
        /// Gets the squared length (magnitude) of the vector.
        /// </summary>
        /// <remarks>This property avoids the costly square root operation required by the Length property.</remarks>
        public float LengthSq
        {
            get { return X * X + Y * Y; }
        }

        /// <summary>
        /// Is this vector zero length?
        /// </summary>
        public bool IsZero
        {
            // Zero is tested with GameMath.FPEqual rather than exact equality, so a very short
            // vector can still count as zero.
            get { return GameMath.FPEqual(X, 0) && GameMath.FPEqual(Y, 0); }
        }

        /// <summary>
        /// Is this vector a unit vector?
        /// </summary>
        public bool IsUnit
        {
            // The squared length is compared with 1 to avoid a square root; the tolerance of
            // 0.000002 on the square allows about 0.000001 of error on the length itself.
            get { return GameMath.Abs(LengthSq - 1.0f) < 0.000002f; }
        }

        /// <summary>
        /// Constructs and initializes a Vector2.
        /// </summary>
        /// <param name="x">Initial X value.</param>
        /// <param name="y">Initial Y value.</param>
        public Vector2(float x, float y)
            : this()
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Constructs and initializes a Vector2 from a Vector3.
        /// </summary>
        /// <param name="v"></param>
        public Vector2(Vector3 v)
            : this()
        {
            X = v.X;
            Y = v.Y;
        }

        /// <summary>
        /// Gets the component at the specified index.
        /// </summary>
        public float this[int index]
        {
            get
            {
                // Any index other than 0 reads Y, so 1, 5 or -1 all give Y and no out-of-range
                // exception is ever thrown.
                return (index == 0) ? X : Y;
            }
            set
            {
                // Likewise any index other than 0 writes Y.
                if (index == 0)
                    X = value;
                else
                    Y = value;
            }
        }

        /// <summary>
        /// Is this vector NaN?
        /// </summary>
        public bool IsNaN
        {
            get { return float.IsNaN(X) || float.IsNaN(Y); }
        }

        /// <summary>
        /// Tests for equality between two objects.
        /// </summary>
        /// <param name="lhs">The first value to compare.</param>
        /// <param name="rhs">The second value to compare.</param>
        /// <returns>true if x has the same value as y; otherwise, false.</returns>
        public static bool operator ==(Vector2 lhs, Vector2 rhs)
        {
            // Equality goes through FPEqual on each component, so two slightly different vectors
            // can compare equal.
            return lhs.Equals(rhs);
        }

        /// <summary>
        /// Tests for inequality between two objects.
        /// </summary>
        /// <param name="lhs">The first value to compare.</param>
        /// <param name="rhs">The second value to compare.</param>
        /// <returns>true if x has a different value than y; otherwise, false.</returns>
        public static bool operator !=(Vector2 lhs, Vector2 rhs)
        {
            return !lhs.Equals(rhs);
        }

        /// <summary>
        /// Adds one vector to another vector.
        /// </summary>
        /// <param name="lhs">The first vector to add.</param>
        /// <param name="rhs">The second vector to add.</param>
        /// <returns>The sum of the given vectors.</returns>
        public static Vector2 operator +(Vector2 lhs, Vector2 rhs)
        {
            return new Vector2(lhs.X + rhs.X, lhs.Y + rhs.Y);
        }

        /// <summary>
        /// Subtracts one vector from another.
        /// </summary>
        /// <param name="lhs">The first vector to subtract.</param>
        /// <param name="rhs">The second vector to subtract.</param>
        /// <returns>The difference of the given vectors.</returns>
        public static Vector2 operator -(Vector2 lhs, Vector2 rhs)
        {
            return new Vector2(lhs.X - rhs.X, lhs.Y - rhs.Y);
        }

        /// <summary>
        /// Negation. Flips vector direction.
        /// </summary>
        /// <param name="rhs">The vector to negate.</param>
        /// <returns>A vector with the directions of the given vector flipped.</returns>
        public static Vector2 operator -(Vector2 rhs)
        {
            return new Vector2(-1 * rhs.X, -1 * rhs.Y);
        }

        /// <summary>
        /// Multiplies a vector and float.
        /// </summary>
        /// <param name="lhs">The vector to scale.</param>
        /// <param name="rhs">The scaling value.</param>
        /// <returns>A vector that has an identical direction as the given vector and a magnitude that
        /// has been scaled by the given value.</returns>
        public static Vector2 operator *(Vector2 lhs, float rhs)
        {
            return new Vector2(rhs * lhs.X, rhs * lhs.Y);
        }

        /// <summary>
        /// Multiplies a vector and float.
        /// </summary>
        /// <param name="lhs">The scaling value.</param>
        /// <param name="rhs">The vector to scale.</param>
        /// <returns>A vector that has an identical direction as the given vector and a magnitude that
        /// has been scaled by the given value.</returns>
        public static Vector2 operator *(float lhs, Vector2 rhs)
        {
            return new Vector2(lhs * rhs.X, lhs * rhs.Y);
        }

        /// <summary>
        /// Multiplies the components of two vectors by eachother (per-component product.)
        /// </summary>
        /// <param name="lhs">A vector.</param>
        /// <param name="rhs">The vector to multiply by.</param>
        /// <returns>A vector whose components are the product of the two given vectors</returns>
        public static Vector2 operator *(Vector2 lhs, Vector2 rhs)
        {
            return new Vector2(lhs.X * rhs.X, lhs.Y * rhs.Y);
        }

        /// <summary>
        /// Divides a vector by a float.
        /// </summary>
        /// <param name="lhs">The vector to divide.</param>
        /// <param name="rhs">The value to divide with.</param>
        /// <returns>A vector that has a magnitude equal to the magnitude of the given
        /// vector divided by the given value and a direction equal to the given vector.</returns>
        public static Vector2 operator /(Vector2 lhs, float rhs)
        {
            return new Vector2(lhs.X / rhs, lhs.Y / rhs);
        }

        /// <summary>
        /// Divides one vector by the components of another (per-component quotient).
        /// </summary>
        /// <param name="lhs">The vector to be divided (dividend).</param>
        /// <param name="rhs">The vector to divide by (divisor).</param>
        /// <returns>A vector whose components are the quotient of the two given vectors.</returns>
        public static Vector2 operator /(Vector2 lhs, Vector2 rhs)
        {
            return new Vector2(lhs.X / rhs.X, lhs.Y / rhs.Y);
        }

        public override bool Equals(object other)
        {
            if (other == null || !(other is Vector2))
                return false;

            return Equals((Vector2)other);
        }

        /// <summary>
        /// Tests whether this vector has the same values as another vector.
        /// </summary>
        /// <param name="other">The other vector.</param>
        /// <returns>true if the vectors have the same values; otherwise, false.</returns>
        public bool Equals(Vector2 other)
        {
            // Because this comparison is tolerant while GetHashCode hashes the exact float bits,
            // two vectors that are Equal can still have different hash codes, which matters when
            // they are used as dictionary or set keys.
            return GameMath.FPEqual(X, other.X) && GameMath.FPEqual(Y, other.Y);
        }

        /// <summary>
        /// Returns the hash code of this instance.
        /// </summary>
        /// <returns>A hash code.</returns>
        public override int GetHashCode()
        {
            // The multiply-add hash is expected to wrap on overflow, which unchecked keeps from
            // throwing in a checked build.
            unchecked
            {
                int hash = 17;

                hash *= 23;
                hash += X.GetHashCode();
                hash *= 23;
                hash += Y.GetHashCode();

                return hash;
            }
        }

        public override string ToString()
        {
            return ToString(null);
        }

        /// <summary>
        /// Returns the string representation of an object using the specific
        /// format and the current culture.
        /// </summary>
        /// <param name="format">An expression containing format codes recognized by the system.</param>
        /// <returns>System.String composed of the string representation of the given object, formatted
        /// according to the supplied format string and the supplied format provider.</returns>
        public string ToString(string format)
        {
            // sanity check: no code is specified, use the default format
            if (format == null || format == "G" || format == "P")
                return string.Format("({0}, {1})", X, Y);

            // "S" gives space-separated output, e.g. (1, 2) becomes "1 2"; numbers use the current
            // culture.
            if (format == "S") // space
                return string.Format("{0} {1}", X, Y);

            if (format == "C") // Comma
                return string.Format("{0}, {1}", X, Y);

            // Any format other than null, G, P, S or C throws, including an empty string.
            throw new FormatException("Invalid standard format specifier");
        }

        /// <summary>
        /// Normalizes this vector.
        /// </summary>
        /// <remarks>This method alters the current instance. For a non-destructive alternative,
        /// consider using <see cref="GetNormalized()"/>.</remarks>
        public void Normalize()
        {
            // A zero-length vector makes this 1/0 = infinity, and 0 * infinity leaves both
            // components NaN.
            float value = 1 / Length;

            X *= value;
            Y *= value;
        }

        /// <summary>
        /// Returns a normalized vector.
        /// </summary>
        /// <returns>A normalized vector with the same direction as this one.</returns>
        /// <remarks>This method produces a normalized vector of the given one, compared
        /// to <see cref="Normalize()"/>, which modifies this instance.</remarks>
        public Vector2 GetNormalized()
        {
            // Same as Normalize: a zero vector yields (NaN, NaN).
            float value = 1 / Length;
            return this * value;
        }

        /// <summary>
        /// Sets the length of the vector.
        /// </summary>
        /// <param name="newLength">The new length.</param>
        /// <remarks>This method adjusts the calling vector by setting its
        /// length to the given value.</remarks>
        public void SetLength(float newLength)
        {
            // The scale is the ratio of new to current length: (3, 4) with newLength 10 gives 10 /
            // 5 = 2, so the result is (6, 8). A zero vector divides by zero here.
            float value = newLength / Length;

            X *= value;
            Y *= value;
        }

        /// <summary>
        /// Clamps magnitude of the vector.
        /// </summary>
        /// <param name="maxLength">The maximum length to clamp to.</param>
        /// <remarks>This method adjusts the calling vector by setting its
        /// magnitude to a value less than or equal to maximum, leaving the actual direction unchanged.</remarks>
        /// <exception cref="InvalidOperationException">The maximum is specified
        /// as a negative float.</exception>
        public void ClampLength(float maxLength)
        {
            if (maxLength < 0)
                throw new InvalidOperationException("Invalid length");

            // Only vectors longer than the maximum are rescaled, so shorter ones keep their exact
            // values.
            if (Length > maxLength)
                SetLength(maxLength);
        }

        /// <summary>
        /// Clamps magnitude of the vector to one.
        /// </summary>
        /// <remarks>This method checks the squared length of the vector instead of the
        /// actual length, to avoid a costly square root operation.</remarks>
        public void ClampLengthOne()
        {
            // Comparing squared length with 1 works because both sides are non-negative and 1
            // squared is 1.
            if (LengthSq > 1.0f)
                Normalize();
        }

        /// <summary>
        /// Clamps magnitude of a vector.
        /// </summary>
        /// <param name="v">The vector to clamp.</param>
        /// <param name="maxLength">The length to clamp to.</param>
        /// <returns>A vector with the same direction as the given one, but maximum length set to the
        /// given value.</returns>
        /// <remarks>Unlike the <see cref="ClampLength(float)"/> member, this one does not alter the current
        /// instance.</remarks>
        /// <exception cref="InvalidOperationException">The maximum value is specified
        /// as a negative float.</exception>
        public static Vector2 ClampLength(Vector2 v, float maxLength)
        {
            if (maxLength < 0)
                throw new InvalidOperationException("Invalid length");

            float currLen = v.Length;
            // The second test keeps a near-zero vector from being divided by its tiny length; such
            // a vector is returned unchanged.
            if (currLen > maxLength && currLen > 0.000001f)
                return (maxLength / currLen) * v;

            return v;
        }

        /// <summary>
        /// Returns the angle between this vector and another, in degrees.
        /// </summary>
        /// <param name="rhs">The other vector.</param>
        /// <returns>The angle between the two vectors, in degrees.</returns>
        /// <remarks>This method computes the unsigned angle between this instance and the given one.
        /// The vectors do not need to be normalized.</remarks>
        public Angle AngleBetween(Vector2 rhs)
        {
            // The cosine is clamped to [-1, 1] because rounding can push it slightly past 1, and
            // Acos of that would be NaN. If either vector has zero length the division still
            // yields NaN, and Clamp is not shown to correct that.
            return GameMath.Acos((GameMath.Clamp(Dot(rhs) / (Length * rhs.Length), -1.0f, 1.0f)));
        }

        /// <summary>
        /// Returns the angle between this vector and another, in degrees, WITHOUT normalizing the vectors first.
        /// </summary>
        /// <param name="rhs">The other vector.</param>
        /// <returns>The angle between the two vectors, in degrees, WITHOUT normalizing.</returns>
        /// <remarks>This method computes the unsigned angle between this instance and the given one.
        /// The vectors must be normalized.</remarks>
        public Angle AngleBetweenUnit(Vector2 rhs)
        {
            // Only valid when both vectors are unit length, because the dot product is used
            // directly as the cosine.
            return GameMath.Acos((GameMath.Clamp(Dot(rhs), -1.0f, 1.0f)));
        }

        /// <summary>
        /// Computes the dot product of the current instance and a specified vector.
        /// </summary>
        /// <param name="rhs">The vector with which to perform the operation.</param>
        /// <returns>The dot product of the current instance and <paramref name="rhs"/>.</returns>
        public float Dot(Vector2 rhs)
        {
            return X * rhs.X + Y * rhs.Y;
        }

        /// <summary>
        /// Calculates the distance between two vectors.
        /// </summary>
        /// <param name="lhs">The first vector.</param>
        /// <param name="rhs">The second vector.</param>
        /// <returns>The distance between the two vectors.</returns>
        public static float Distance(Vector2 lhs, Vector2 rhs)
        {
            return (lhs - rhs).Length;
        }

        /// <summary>
        /// Calculates the squared distance between this vector and another.
        /// </summary>
        /// <param name="rhs">The other vector.</param>
        /// <returns>The squared distance between the two vectors.</returns>
        public float DistanceSq(Vector2 rhs)
        {
            return (this - rhs).LengthSq;
        }
        
        /// <summary>
        /// Linearly interpolates between two vectors.
        /// </summary>
        /// <param name="lhs">The first vector.</param>
        /// <param name="rhs">The second vector.</param>
        /// <param name="t">The value to interpolate by.</param>
        /// <returns>When t is 0, returns lhs; when t is 1, rhs; otherwise, the interpolated value.</returns>
        public static Vector2 Lerp(Vector2 lhs, Vector2 rhs, float t)
        {
            return (1.0f - t) * lhs + t * rhs;
        }

        /// <summary>
        /// Compute the projection of a vector onto another vector.
        /// </summary>
        /// <param name="lhs">The vector to project.</param>
        /// <param name="rhs">The target vector.</param>
        /// <returns>The projection of the first vector onto the second.</returns>
        /// <remarks>Computes the projection of this instance on the other vector.
        /// The resulting vector will have length <code>Cos(angle) * v.Length</code>
        /// where v is the given vector and <code>angle</code> is the angle between the
        /// two vectors.</remarks>
        public static Vector2 Project(Vector2 lhs, Vector2 rhs)
        {
            // The scale is dot / |rhs|^2. For example, projecting (3, 4) onto (2, 0) gives 6 / 4 =
            // 1.5, so the result is (3, 0). A zero rhs divides by zero.
            return (lhs.Dot(rhs) / (rhs.LengthSq)) * rhs;
        }

        /// <summary>
        /// Calculates the absolute value of a vector.
        /// </summary>
        /// <param name="v">A vector.</param>
        /// <returns>The absolute value vector</returns>
        public static Vector2 Abs(Vector2 v)
        {
            return new Vector2(GameMath.Abs(v.X), GameMath.Abs(v.Y));
        }

        /// <summary>
        /// Returns the weights of p1 and p2 for this point in the triangle p1, p2, p3; the weight
        /// of p3 is 1 minus their sum. A degenerate triangle makes det zero.
        /// </summary>
        public Vector2 ToBarycentric(Vector2 p1, Vector2 p2, Vector2 p3)
        {
            // det is the doubled signed area of the triangle and shares its sign with both
            // numerators, so the two weights come out signed correctly.
            float det = (p2.Y - p3.Y) * (p1.X - p3.X) + (p3.X - p2.X) * (p1.Y - p3.Y);

            float _x1 = (p2.Y - p3.Y) * (this.X - p3.X) + (p3.X - p2.X) * (this.Y - p3.Y);

            float _x2 = (p3.Y - p1.Y) * (this.X - p3.X) + (p1.X - p3.X) * (this.Y - p3.Y);

            return new Vector2(_x1 / det, _x2 / det);
        }

        public Vector2 FromBarycentric(Vector2 p1, Vector2 p2, Vector2 p3)
        {
            // X and Y are the weights of p1 and p2 that ToBarycentric returns; p3 takes the rest.
            return p3 + X * (p1 - p3) + Y * (p2 - p3);
        }

        public Vector3 FromBarycentric(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            return p3 + X * (p1 - p3) + Y * (p2 - p3);
        }
        

        /// <summary>
        /// Returns an verctor perpendicular to this vector
        /// </summary>
        public Vector2 Perpendicular
        {
            get
            {
                // This rotates the vector by 90 degrees counter-clockwise: (1, 0) becomes (0, 1).
                return new Vector2(-Y, X);
            }
        }

        public static Vector2 Rotate(Vector2 v, Angle degrees)
        {
            // Rotates counter-clockwise by the standard 2D rotation matrix: rotating (1, 0) by 90
            // gives (0, 1).
            float sin = GameMath.Sin(degrees);
            float cos = GameMath.Cos(degrees);

            return new Vector2(
				cos * v.X - sin * v.Y,
				sin * v.X + cos * v.Y);
        }
    }
}
