/*
 * Adds managed camera behavior on top of the native bindings. It moves, aims and orbits the owning
 * GameObject, and derives horizontal and vertical FOV from the single FOV, the aspect ratio and
 * the FOV mode. It also provides an angle-based frustum test, a copy of the eight frustum corners
 * and the main-camera flag.
 */
using System;
using System.Runtime.InteropServices;
using Ixtarex.Sequences;
using Object=System.Object;

namespace Ixtarex.Engine
{
    [Scriptable, Component("Graphics/Camera", false), KeepInHeadlessMode(false)]
    public partial class CameraComponent : SceneNodeComponent
    {
        protected override void OnCreate()
        {
            base.OnCreate();
        }

        /// <summary>
        /// Offsets are given in the camera's own axes; the world rotation turns them into a delta,
        /// which is added to the local position.
        /// </summary>
        public void Move(float right, float up, float forward, bool lockPlane = false)
        {
            var rotation = GameObject.WorldRotation;

            // lockPlane first rotates the camera so that its up vector matches world up, which
            // removes tilt and keeps forward and right moves horizontal.
            if (lockPlane)
                rotation = Quaternion.FromToRotation(rotation * Vector3.Up, Vector3.Up) * rotation;

            var delta = rotation * (Vector3.Right * right + Vector3.Up * up + Vector3.Front * forward);
            GameObject.LocalPosition += delta;
        }

        public void SetYawPitch(Angle yaw, Angle pitch)
        {
            GameObject.LocalRotation = Quaternion.FromYawPitch(yaw, pitch);
        }

        public void Orbit(Vector3 aroundPoint, Angle yaw, Angle pitch, Angle maxPitch)
        {
            // Works in spherical terms around aroundPoint: the radius is kept, yaw is measured in
            // the XZ plane from X toward Z, and pitch is the elevation above that plane. A
            // relative position of (10,0,0) with yaw 90° and pitch 0 ends at (0,0,10). Only the
            // position changes, not the rotation.
            var localPosition = GameObject.WorldPosition - aroundPoint;
            var radius = localPosition.Length;

            var originalYaw = GameMath.Atan2(localPosition.Z, localPosition.X);

            var projOnPlane = GameMath.Sqrt(localPosition.X * localPosition.X + localPosition.Z * localPosition.Z);
            var originalPitch = GameMath.Atan2(localPosition.Y, projOnPlane);

            var finalYaw = originalYaw + yaw;
            var finalPitch = originalPitch + pitch;

            // Pitch is normalized and then clamped to ±maxPitch before the new position is built.
            finalPitch = finalPitch.Normalize();
            finalPitch = finalPitch.Clamp(-maxPitch, maxPitch);

            var cosPitch = GameMath.Cos(finalPitch);

            var x = GameMath.Cos(finalYaw) * cosPitch;
            var z = GameMath.Sin(finalYaw) * cosPitch;
            var y = GameMath.Sin(finalPitch);

            GameObject.WorldPosition = aroundPoint + new Vector3(x, y, z) * radius;
        }

        public Ixtarex.Engine.Angle FOV { get { return Angle.FromRadians(FOV_private); } set { FOV_private = value.Radians; } }

        public void LookAt(Vector3 point, Vector3 up)
        {
            GameObject.WorldRotation = Quaternion.LookRotation((point - GameObject.WorldPosition).GetNormalized(), up);
        }

        /// <summary>
        /// Angular test only. The point's angle around Up is compared with half the horizontal FOV,
        /// and its angle around Right with half the vertical FOV; distance plays no part.
        /// </summary>
        public bool IsInFrustum(Vector3 point)
        {
            Vector3 toTarget = (point - GameObject.WorldPosition);
            Vector3 front = GameObject.Front;
            Angle angleY = Vector3.AngleAroundAxis(toTarget, front, GameObject.Up);
            Angle angleX = Vector3.AngleAroundAxis(toTarget, front, GameObject.Right);
            Angle fovY = VerticalFov / 2;
            Angle fovX = HorizontalFov / 2;
            return (angleY < fovX && angleY > -fovX && angleX < fovY && angleX > -fovY);
        }

        public float Near { get { return Near_private; } set { Near_private = value; } }
        public float Far { get { return Far_private; } set { Far_private = value; } }

        /// <summary>
        /// Converts only when FOV is stored on the other axis. With a vertical FOV of 60° and
        /// aspect 16/9, HorizontalFov is 2·atan(1.778·tan 30°) ≈ 91.5°.
        /// </summary>
        public Ixtarex.Engine.Angle VerticalFov => (FOVMode == FOVModeType.Vertical) ? FOV : FovHtoFovV(FOV, AspectRatio);

        public Ixtarex.Engine.Angle HorizontalFov => (FOVMode == FOVModeType.Horizontal) ? FOV : FovVtoFovH(FOV, AspectRatio);


        static Angle FovHtoFovV(Angle fovx, float aspectRatio) { return 2 * GameMath.Atan(GameMath.Tan(fovx / 2) / aspectRatio); }
        static Angle FovVtoFovH(Angle fovy, float aspectRatio) { return 2 * GameMath.Atan(aspectRatio * GameMath.Tan(fovy / 2)); }

        /// <summary>
        /// Wraps the pointer overload by giving it the address of a zeroed Vector3 local.
        /// </summary>
        public unsafe bool WorldToScreenRatio(Vector3 worldPosition, out Vector3 screenPos)
        {
            Vector3 screenPosition = Vector3.Zero;
            bool retval = WorldToScreenRatio(worldPosition, (IntPtr)(&screenPosition));
            screenPos = screenPosition;
            return retval;
        }

        public Vector3[] FrustumCoord
        {
            get
            {
                // Copies eight consecutive Vector3 structs out of native memory, stepping by the
                // marshalled size of Vector3, then passes the array to GameObject.WorldToObject
                // before returning it.
                int sizeVector3 = Marshal.SizeOf(typeof(Vector3));
                IntPtr coordPtr = GetFrustumCoord_private();
                Vector3[] coord = new Vector3[8];

                for (int i = 0; i < 8; ++i)
                {
                    IntPtr ptr = coordPtr + sizeVector3 * i;
                    coord[i] = (Vector3)Marshal.PtrToStructure(ptr, typeof(Vector3));
                }
                GameObject.WorldToObject(coord);

                return coord;
            }
        }

        public void SetProjectionOffset(Vector2 offset)
        {
            ProjectionOffset_private = offset;
        }

        /// <summary>
        /// Reads true only when World exists and names this camera as main. Setting true registers
        /// the camera; setting false, or setting anything without a World, changes nothing.
        /// </summary>
        public bool Main { get { return World != null && World.MainCamera == this; } set { if (value && World != null) World.MainCamera = this; } }
    }
}
