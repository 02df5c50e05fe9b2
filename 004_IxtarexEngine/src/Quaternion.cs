using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    /// <summary>
    /// A rotation as a unit quaternion: X, Y, Z hold the vector part, W the scalar part, laid out
    /// as four sequential floats for native calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Quaternion
    {
#pragma warning disable 1591
        public float X;
        public float Y;
        public float Z;
        public float W;

        public static readonly Quaternion Identity = new Quaternion(0, 0, 0, 1);
#pragma warning restore 1591

        /// <summary>
        /// Registers the type converter programmatically, as Vector2 does.
        /// </summary>
        static Quaternion()
        {
            System.ComponentModel.TypeDescriptor.AddAttributes(typeof(Quaternion),
                new Attribute[] { new System.ComponentModel.TypeConverterAttribute(typeof(QuaternionTypeConverter)) });
        }

        public Quaternion(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public bool IsNaN
        {
            get { return float.IsNaN(X) || float.IsNaN(Y) || float.IsNaN(Z) || float.IsNaN(W); }
        }

        /// <summary>
        /// True when this is a rotation, that is a quaternion of length one.
        /// </summary>
        public bool IsValid
        {
            get { return GameMath.Abs(X * X + Y * Y + Z * Z + W * W - 1) < 0.001f; }
        }

        /// <summary>
        /// The rotation by <paramref name="angle"/> around <paramref name="axis"/>, counter-clockwise
        /// when the axis points at the viewer.
        /// </summary>
        public static Quaternion FromAngleAxis(Angle angle, Vector3 axis)
        {
            Vector3 v = axis.GetNormalized() * GameMath.Sin(angle / 2);
            return new Quaternion(v.X, v.Y, v.Z, GameMath.Cos(angle / 2));
        }

        /// <summary>
        /// Turns Front by <paramref name="pitch"/> towards Up, then by <paramref name="yaw"/> from
        /// -Z towards +X, as TargetControllerComponent measures them.
        /// </summary>
        public static Quaternion FromYawPitch(Angle yaw, Angle pitch)
        {
            return FromAngleAxis(yaw, Vector3.Down) * FromAngleAxis(pitch, new Vector3(1, 0, 0));
        }

        /// <summary>
        /// The rotation that turns Front onto <paramref name="forward"/> and Up as near to
        /// <paramref name="up"/> as it can.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 z = -forward.GetNormalized();
            Vector3 y = (up - z * up.Dot(z)).GetNormalized();
            Vector3 x = y.Cross(z);

            // The columns x, y, z are the images of the axes; this is the usual matrix to
            // quaternion conversion, choosing the largest diagonal to stay precise.
            float trace = x.X + y.Y + z.Z;
            if (trace > 0)
            {
                float s = GameMath.Sqrt(trace + 1) * 2;
                return new Quaternion((y.Z - z.Y) / s, (z.X - x.Z) / s, (x.Y - y.X) / s, s / 4);
            }
            if (x.X > y.Y && x.X > z.Z)
            {
                float s = GameMath.Sqrt(1 + x.X - y.Y - z.Z) * 2;
                return new Quaternion(s / 4, (y.X + x.Y) / s, (z.X + x.Z) / s, (y.Z - z.Y) / s);
            }
            if (y.Y > z.Z)
            {
                float s = GameMath.Sqrt(1 + y.Y - x.X - z.Z) * 2;
                return new Quaternion((y.X + x.Y) / s, s / 4, (z.Y + y.Z) / s, (z.X - x.Z) / s);
            }
            float t = GameMath.Sqrt(1 + z.Z - x.X - y.Y) * 2;
            return new Quaternion((z.X + x.Z) / t, (z.Y + y.Z) / t, t / 4, (x.Y - y.X) / t);
        }

        /// <summary>
        /// The shortest rotation that turns the direction <paramref name="from"/> onto
        /// <paramref name="to"/>.
        /// </summary>
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 c = from.Cross(to);
            var q = new Quaternion(c.X, c.Y, c.Z, from.Length * to.Length + from.Dot(to));
            float length = GameMath.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
            return new Quaternion(q.X / length, q.Y / length, q.Z / length, q.W / length);
        }

        /// <summary>
        /// The opposite rotation (the conjugate, as this is a unit quaternion).
        /// </summary>
        public Quaternion Inverse()
        {
            return new Quaternion(-X, -Y, -Z, W);
        }

        public static bool operator ==(Quaternion lhs, Quaternion rhs)
        {
            return lhs.Equals(rhs);
        }

        public static bool operator !=(Quaternion lhs, Quaternion rhs)
        {
            return !lhs.Equals(rhs);
        }

        public override bool Equals(object other)
        {
            return other is Quaternion q && X == q.X && Y == q.Y && Z == q.Z && W == q.W;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(X, Y, Z, W);
        }

        /// <summary>
        /// Composes two rotations: the result applies <paramref name="rhs"/> first, then
        /// <paramref name="lhs"/>.
        /// </summary>
        public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
        {
            return new Quaternion(
                lhs.W * rhs.X + lhs.X * rhs.W + lhs.Y * rhs.Z - lhs.Z * rhs.Y,
                lhs.W * rhs.Y - lhs.X * rhs.Z + lhs.Y * rhs.W + lhs.Z * rhs.X,
                lhs.W * rhs.Z + lhs.X * rhs.Y - lhs.Y * rhs.X + lhs.Z * rhs.W,
                lhs.W * rhs.W - lhs.X * rhs.X - lhs.Y * rhs.Y - lhs.Z * rhs.Z);
        }

        /// <summary>
        /// Rotates a vector.
        /// </summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.X, q.Y, q.Z);
            Vector3 t = 2 * u.Cross(v);
            return v + q.W * t + u.Cross(t);
        }
    }
}
