using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Represents a vector with three coordinates. Native code fills it through a pointer, so the
    /// layout stays three sequential floats.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Vector3 : IEquatable<Vector3>
    {
#pragma warning disable 1591

        /// <summary>The X component.</summary>
        public float X;

        /// <summary>The Y component.</summary>
        public float Y;

        /// <summary>The Z component.</summary>
        public float Z;

        public static readonly Vector3 Zero = new Vector3(0, 0, 0);
        public static readonly Vector3 One = new Vector3(1, 1, 1);
        public static readonly Vector3 NaN = new Vector3(float.NaN, float.NaN, float.NaN);
        public static readonly Vector3 Up = new Vector3(0, 1, 0);
        public static readonly Vector3 Down = new Vector3(0, -1, 0);

        /// <summary>As in Vector2, RIGHT is (-1,0,0) and LEFT is (1,0,0).</summary>
        public static readonly Vector3 Right = new Vector3(-1, 0, 0);
        public static readonly Vector3 Left = new Vector3(1, 0, 0);

        /// <summary>FRONT is -Z, as TargetControllerComponent measures yaw from it.</summary>
        public static readonly Vector3 Front = new Vector3(0, 0, -1);
        public static readonly Vector3 Back = new Vector3(0, 0, 1);

#pragma warning restore 1591

        /// <summary>
        /// Registers the type converter programmatically, as Vector2 does.
        /// </summary>
        static Vector3()
        {
            System.ComponentModel.TypeDescriptor.AddAttributes(typeof(Vector3),
                new Attribute[] { new System.ComponentModel.TypeConverterAttribute(typeof(Vector3TypeConverter)) });
        }

        /// <summary>
        /// Constructs and initializes a Vector3.
        /// </summary>
        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Returns a fresh Vector3Sizzle holding copies of X, Y and Z.
        /// </summary>
        public Vector3Sizzle Sizzle
        {
            get { return new Vector3Sizzle { X = this.X, Y = this.Y, Z = this.Z }; }
        }

        /// <summary>
        /// Gets the component at the specified index: 0 is X, 1 is Y, any other is Z.
        /// </summary>
        public float this[int index]
        {
            get { return (index == 0) ? X : (index == 1) ? Y : Z; }
            set
            {
                if (index == 0)
                    X = value;
                else if (index == 1)
                    Y = value;
                else
                    Z = value;
            }
        }

        public Vector3 WithX(float x) { return new Vector3(x, Y, Z); }
        public Vector3 WithY(float y) { return new Vector3(X, y, Z); }
        public Vector3 WithZ(float z) { return new Vector3(X, Y, z); }

        /// <summary>Get the length (magnitude) of the vector.</summary>
        public float Length
        {
            get { return GameMath.Sqrt(LengthSq); }
        }

        /// <summary>Gets the squared length (magnitude) of the vector.</summary>
        public float LengthSq
        {
            get { return X * X + Y * Y + Z * Z; }
        }

        /// <summary>Is this vector NaN?</summary>
        public bool IsNaN
        {
            get { return float.IsNaN(X) || float.IsNaN(Y) || float.IsNaN(Z); }
        }

        /// <summary>True when no component is NaN or infinite.</summary>
        public bool IsValid
        {
            get { return float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z); }
        }

        public static bool operator ==(Vector3 lhs, Vector3 rhs) { return lhs.Equals(rhs); }
        public static bool operator !=(Vector3 lhs, Vector3 rhs) { return !lhs.Equals(rhs); }
        public static Vector3 operator +(Vector3 lhs, Vector3 rhs) { return new Vector3(lhs.X + rhs.X, lhs.Y + rhs.Y, lhs.Z + rhs.Z); }
        public static Vector3 operator -(Vector3 lhs, Vector3 rhs) { return new Vector3(lhs.X - rhs.X, lhs.Y - rhs.Y, lhs.Z - rhs.Z); }
        public static Vector3 operator -(Vector3 rhs) { return new Vector3(-rhs.X, -rhs.Y, -rhs.Z); }
        public static Vector3 operator *(Vector3 lhs, float rhs) { return new Vector3(lhs.X * rhs, lhs.Y * rhs, lhs.Z * rhs); }
        public static Vector3 operator *(float lhs, Vector3 rhs) { return rhs * lhs; }
        public static Vector3 operator *(Vector3 lhs, Vector3 rhs) { return new Vector3(lhs.X * rhs.X, lhs.Y * rhs.Y, lhs.Z * rhs.Z); }
        public static Vector3 operator /(Vector3 lhs, float rhs) { return new Vector3(lhs.X / rhs, lhs.Y / rhs, lhs.Z / rhs); }

        public override bool Equals(object other)
        {
            return other is Vector3 && Equals((Vector3)other);
        }

        /// <summary>
        /// Compares with GameMath.FPEqual per component, as Vector2 does.
        /// </summary>
        public bool Equals(Vector3 other)
        {
            return GameMath.FPEqual(X, other.X) && GameMath.FPEqual(Y, other.Y) && GameMath.FPEqual(Z, other.Z);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(X, Y, Z);
        }

        public override string ToString()
        {
            return string.Format("({0}, {1}, {2})", X, Y, Z);
        }

        public float Dot(Vector3 rhs)
        {
            return X * rhs.X + Y * rhs.Y + Z * rhs.Z;
        }

        public Vector3 Cross(Vector3 rhs)
        {
            return new Vector3(Y * rhs.Z - Z * rhs.Y, Z * rhs.X - X * rhs.Z, X * rhs.Y - Y * rhs.X);
        }

        /// <summary>
        /// Returns a vector of length one in this direction; a zero vector gives NaN.
        /// </summary>
        public Vector3 GetNormalized()
        {
            return this * (1 / Length);
        }

        /// <summary>
        /// Sets the length of the vector, keeping its direction.
        /// </summary>
        public void SetLength(float newLength)
        {
            this = this * (newLength / Length);
        }

        public float Distance(Vector3 rhs)
        {
            return (this - rhs).Length;
        }

        public float DistanceSq(Vector3 rhs)
        {
            return (this - rhs).LengthSq;
        }

        /// <summary>
        /// The squared distance in the ground plane (X and Z), leaving out the height.
        /// </summary>
        public float Distance2DSq(Vector3 rhs)
        {
            float dx = X - rhs.X, dz = Z - rhs.Z;
            return dx * dx + dz * dz;
        }

        public static float Distance(Vector3 lhs, Vector3 rhs)
        {
            return (lhs - rhs).Length;
        }

        public static float DistanceSq(Vector3 lhs, Vector3 rhs)
        {
            return (lhs - rhs).LengthSq;
        }

        public static Vector3 Lerp(Vector3 lhs, Vector3 rhs, float t)
        {
            return (1.0f - t) * lhs + t * rhs;
        }

        /// <summary>
        /// Clamps the magnitude of a vector, as Vector2.ClampLength does.
        /// </summary>
        public static Vector3 ClampLength(Vector3 v, float maxLength)
        {
            if (maxLength < 0)
                throw new InvalidOperationException("Invalid length");

            float currLen = v.Length;
            if (currLen > maxLength && currLen > 0.000001f)
                return (maxLength / currLen) * v;

            return v;
        }

        /// <summary>
        /// The signed angle from <paramref name="from"/> to <paramref name="v"/> around
        /// <paramref name="axis"/>, both seen in the plane perpendicular to the axis.
        /// </summary>
        public static Angle AngleAroundAxis(Vector3 v, Vector3 from, Vector3 axis)
        {
            axis = axis.GetNormalized();
            Vector3 a = from - axis * from.Dot(axis);
            Vector3 b = v - axis * v.Dot(axis);
            return GameMath.Atan2(axis.Dot(a.Cross(b)), a.Dot(b));
        }
    }
}
