/*
 * Describes a 3D ray as a start point and a direction, with fixed byte offsets for both fields. It
 * maps a scalar distance to a point along the ray.
 */
using System.Runtime.InteropServices; // for [StructLayout], [FieldOffset]

namespace Ixtarex.Engine
{
    [StructLayout(LayoutKind.Explicit)]
    public struct Ray3
    {
        [FieldOffset(0)]
        public readonly Vector3 Origin;
        /// <summary>
        /// Direction is placed at byte 12, directly after the slot given to Origin.
        /// </summary>
        [FieldOffset(12)]
        public readonly Vector3 Direction;

        public static Ray3 FromPointDirection(Vector3 origin, Vector3 direction)
        {
            return new Ray3(origin, direction);
        }

        public Ray3(Vector3 origin, Vector3 direction)
        {
            Origin = origin;
            Direction = direction;
        }

        /// <summary>
        /// Direction is used as given and is not normalized here. With Direction (2,0,0) and
        /// distance 3, the result is Origin + (6,0,0).
        /// </summary>
        public Vector3 GetPoint(float distance)
        {
            return Origin + distance * Direction;
        }
    }
} // namespace Ixtarex.Engine
