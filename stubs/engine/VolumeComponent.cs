// Stand-in for the renderer's influence volumes: a volume in its game object's space (a point
// for the base, a box for VolumeBoxComponent) and how strongly a position falls under it, fading
// over TransitionLength across the surface.
using System;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    public abstract class VolumeComponent : Component
    {
        public virtual float TransitionLength { get; set; }

        /// <summary>
        /// Distance from the local position to the volume's surface, negative inside.
        /// </summary>
        protected virtual float GetSignedDistance(Vector3 localPosition)
        {
            return localPosition.Length;
        }

        float SignedDistance(Vector3 position)
        {
            return GetSignedDistance(GameObject.WorldRotation.Inverse() * (position - GameObject.WorldPosition));
        }

        /// <summary>
        /// Inside the volume: how deep, and a weight rising from 0 at the surface to 1 at
        /// TransitionLength deep.
        /// </summary>
        public virtual bool GetInnerInfluence(Vector3 pos, out float innerDist, out float innerWeight)
        {
            float d = SignedDistance(pos);
            innerDist = Math.Abs(d);
            innerWeight = d > 0 ? 0 : TransitionLength > 0 ? GameMath.Clamp01(-d / TransitionLength) : 1;
            return d <= 0;
        }

        /// <summary>
        /// Within TransitionLength of the volume: how far out (0 inside), and a weight rising from
        /// 0 at the surface to 1 at TransitionLength out.
        /// </summary>
        public virtual bool GetOuterInfluence(Vector3 pos, out float outerDist, out float outerWeight)
        {
            float d = SignedDistance(pos);
            outerDist = Math.Max(d, 0);
            outerWeight = d <= 0 ? 0 : TransitionLength > 0 ? GameMath.Clamp01(d / TransitionLength) : 1;
            return d <= TransitionLength;
        }

        /// <summary>
        /// The game object's rotation and position as a matrix (row vectors, translation in the
        /// fourth row).
        /// </summary>
        public virtual Matrix4 GetVolumeToWorld()
        {
            Quaternion q = GameObject.WorldRotation;
            Vector3 t = GameObject.WorldPosition;
            return new Matrix4 {
                M11 = 1 - 2 * (q.Y * q.Y + q.Z * q.Z), M12 = 2 * (q.X * q.Y + q.Z * q.W), M13 = 2 * (q.X * q.Z - q.Y * q.W),
                M21 = 2 * (q.X * q.Y - q.Z * q.W), M22 = 1 - 2 * (q.X * q.X + q.Z * q.Z), M23 = 2 * (q.Y * q.Z + q.X * q.W),
                M31 = 2 * (q.X * q.Z + q.Y * q.W), M32 = 2 * (q.Y * q.Z - q.X * q.W), M33 = 1 - 2 * (q.X * q.X + q.Y * q.Y),
                M41 = t.X, M42 = t.Y, M43 = t.Z, M44 = 1,
            };
        }
    }

    public class VolumeBoxComponent : VolumeComponent
    {
        /// <summary>
        /// The box in the game object's space.
        /// </summary>
        public AxisBox3 Box { get; set; } = AxisBox3.FromPointSize(Vector3.Zero, 2);

        protected override float GetSignedDistance(Vector3 p)
        {
            var box = Box;
            var outside = new Vector3(Math.Max(box.MinEdge.X - p.X, p.X - box.MaxEdge.X), Math.Max(box.MinEdge.Y - p.Y, p.Y - box.MaxEdge.Y), Math.Max(box.MinEdge.Z - p.Z, p.Z - box.MaxEdge.Z));
            float inside = Math.Max(outside.X, Math.Max(outside.Y, outside.Z));
            return inside <= 0 ? inside : new Vector3(Math.Max(outside.X, 0), Math.Max(outside.Y, 0), Math.Max(outside.Z, 0)).Length;
        }

        // Token map of a class with no fast-access members of its own: keys pass to the base class
        // one level up.
        protected static int GetFastToken(FastTokenKey fastTokenKey, int level)
        {
            return Component.GetFastToken(fastTokenKey, level + 1);
        }
    }
}
