/*
 * Binds the camera component to functions exported by the native engine and layers a token-based
 * property access path on top. Each method reads the native handle exposed as Self, passes it
 * along with the addresses of stack copies of struct arguments and results, and returns what the
 * native side wrote. The methods and the struct-valued properties throw ObjectDisposedException
 * before crossing into native code when that handle is zero. ConstructNative creates the native
 * object and hands its pointer to InitSelf. Through IFastAccess, properties are read and written
 * by small integer tokens. GetFastToken maps (type, property name) keys to those tokens using one
 * lazily built static dictionary, and defers unknown names to SceneNodeComponent with the
 * hierarchy level packed into the high bits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    public partial class CameraComponent : IFastAccess
    {
        /// <summary>
        /// Every native entry point lives in the nativeengine library and uses the cdecl
        /// convention, and all the others take the native camera pointer as their first argument.
        /// This one takes no pointer and returns a new native camera; only ConstructNative uses it.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr CameraComponent_Construct();

        /// <summary>
        /// Rebuilds the camera matrices on the native side; only RecalculateMatrices below calls
        /// it.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_RecalculateMatrices(IntPtr self);

        /// <summary>
        /// Near and far clip distances travel by value as plain floats. The protected Near_private
        /// and Far_private wrap these four, and the public Near and Far forward to those.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_SetNear_private(IntPtr self, float value);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern float CameraComponent_GetNear_private(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_SetFar_private(IntPtr self, float value);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern float CameraComponent_GetFar_private(IntPtr self);


        /// <summary>
        /// The aspect ratio is read and written directly by AspectRatio, and the HorizontalFov and
        /// VerticalFov conversions also use it.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern float CameraComponent_GetAspectRatio(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_SetAspectRatio(IntPtr self, float value);

        /// <summary>
        /// The FOVModeType enum crosses as its underlying int, so Horizontal is 0 and Vertical is 1
        /// on both sides of the call.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_SetFOVMode(IntPtr self, CameraComponent.FOVModeType value);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern CameraComponent.FOVModeType CameraComponent_GetFOVMode(IntPtr self);

        /// <summary>
        /// This float is in radians, because the public FOV property converts through
        /// Angle.FromRadians and Angle.Radians around FOV_private.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_SetFOV_private(IntPtr self, float value);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern float CameraComponent_GetFOV_private(IntPtr self);


        /// <summary>
        /// MarshalAs U1 turns the bool into a single byte in both directions, where the default
        /// marshalling would use a four-byte BOOL.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_SetClear(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool CameraComponent_GetClear(IntPtr self);

        /// <summary>
        /// Color is passed by address rather than by value; the setter hands over a pointer to its
        /// own stack copy of the value.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_SetClearColor(IntPtr self, IntPtr value);

        /// <summary>
        /// Out-pointer getter: the native side writes the color into the memory that ret points at,
        /// which is a zeroed local in the ClearColor getter.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_GetClearColor(IntPtr self, IntPtr ret);


        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_SetIsOrthogonal(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool CameraComponent_GetIsOrthogonal(IntPtr self);


        /// <summary>
        /// Magnification is a plain float with no managed conversion on either side.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_SetMagnification(IntPtr self, float value);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern float CameraComponent_GetMagnification(IntPtr self);


        /// <summary>
        /// Matrices come back by value as a Matrix4 return value, so Matrix4 has to be a blittable
        /// struct whose layout matches the native matrix.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern Matrix4 CameraComponent_GetProjection(IntPtr self);


        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern Matrix4 CameraComponent_GetView(IntPtr self);


        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern Matrix4 CameraComponent_GetViewProjection(IntPtr self);


        /// <summary>
        /// The combined view-projection inverse is exposed as ViewProjectionInverse with no managed
        /// computation.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern Matrix4 CameraComponent_GetViewProjectionInverse(IntPtr self);


        /// <summary>
        /// The projection inverse is handled the same way and is exposed by ProjectionInverse.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern Matrix4 CameraComponent_GetProjectionInverse(IntPtr self);

        /// <summary>
        /// Each screen-to-world variant writes a Line3 into ret. The inputs differ: a screen
        /// position alone, a ratio of the screen, or a position plus an explicit screen size.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_ScreenToWorld(IntPtr self, IntPtr screenPosition, IntPtr ret);


        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_ScreenRatioToWorld(IntPtr self, IntPtr screenRatio, IntPtr ret);


        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_ScreenToWorld0(IntPtr self, IntPtr screenPosition, IntPtr screenSize, IntPtr ret);


        /// <summary>
        /// Each world-to-screen variant writes a Vector2 into ret; only this one takes a screen
        /// size, and the ratio form below does not.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_WorldToScreen(IntPtr self, IntPtr worldPosition, IntPtr screenSize, IntPtr ret);


        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_WorldToScreenRatio(IntPtr self, IntPtr worldPosition, IntPtr ret);


        /// <summary>
        /// WorldToView and ViewToWorld both read a Vector3 through one pointer and write a Vector3
        /// through another.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_WorldToView(IntPtr self, IntPtr worldPosition, IntPtr ret);


        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_ViewToWorld(IntPtr self, IntPtr viewPosition, IntPtr ret);


        /// <summary>
        /// These two write their result through a pointer the caller owns and report success as a
        /// one-byte bool. The managed wrappers forward screenPos untouched, so the caller decides
        /// how large that buffer is. The out Vector3 overload of WorldToScreenRatio supplies a
        /// Vector3.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool CameraComponent_WorldToScreen0(IntPtr self, IntPtr worldPosition, IntPtr screenSize, IntPtr screenPos);


        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool CameraComponent_WorldToScreenRatio0(IntPtr self, IntPtr worldPosition, IntPtr screenPos);

        /// <summary>
        /// The direction vectors are written into ret as Vector3 values and read back by
        /// RightVector, UpVector and FrontVector.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_GetRightVector(IntPtr self, IntPtr ret);


        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_GetUpVector(IntPtr self, IntPtr ret);


        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_GetFrontVector(IntPtr self, IntPtr ret);


        /// <summary>
        /// A variant of WorldToScreenRatio that also reads a screen displacement Vector2 through a
        /// pointer to the caller's copy.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_WorldToScreenRatio1(IntPtr self, IntPtr worldPosition, IntPtr screenDisplacement, IntPtr ret);

        /// <summary>
        /// Returns a float for the world position that pos points at.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern float CameraComponent_GetFrustumWidth(IntPtr self, IntPtr pos);

        /// <summary>
        /// Cone test on a point, returned as a one-byte bool. It is separate from the managed
        /// IsInFrustum, which compares angles with half the FOVs.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool CameraComponent_IsInFrustumCone(IntPtr self, IntPtr point);


        /// <summary>
        /// First-person mode takes a field-of-view float. The managed wrappers add no ordering
        /// check between a Begin call and its End call.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_BeginFirstPersonView(IntPtr self, float fov);


        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_EndFirstPersonView(IntPtr self);


        /// <summary>
        /// Isometric mode takes width and height floats and is closed by EndIsometricView, again
        /// with no managed pairing check.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_BeginIsometricView(IntPtr self, float width, float height);


        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_EndIsometricView(IntPtr self);

        /// <summary>
        /// The projection offset travels as a Vector2 by address in both directions. It is wrapped
        /// by ProjectionOffset_private and by the public SetProjectionOffset.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_GetProjectionOffset_private(IntPtr self, IntPtr ret);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_SetProjectionOffset_private(IntPtr self, IntPtr value);

        /// <summary>
        /// Returns a pointer into native memory rather than a copy; FrustumCoord reads eight
        /// consecutive Vector3 values from it.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr CameraComponent_GetFrustumCoord_private(IntPtr self);


        /// <summary>
        /// Takes CameraTransformBit flags as an int: 1 for projection, 2 for view, 3 for both.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void CameraComponent_ApplyTransform(IntPtr self, CameraComponent.CameraTransformBit transformBits);



        /// <summary>
        /// The parameterless form delegates with IntPtr.Zero as the scene node.
        /// </summary>
        public CameraComponent() : this(IntPtr.Zero)
        {

        }
        
        /// <summary>
        /// Passes the scene node pointer to the base component constructor; no native camera is
        /// created here.
        /// </summary>
        public CameraComponent(IntPtr sceneNode) : base(sceneNode)
        {
        }


        /// <summary>
        /// Creates the native camera and hands its pointer to InitSelf; the members below read a
        /// pointer back through INativeReference.Self.
        /// </summary>
        protected override void ConstructNative()
        {
            InitSelf(CameraComponent_Construct(), true);
        }

        public void RecalculateMatrices()
        {
            // Self is read once into a local, so the zero check and the native call use the same
            // value. A zero handle means the camera is disposed, and the call is refused before
            // reaching native code.
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_RecalculateMatrices. CameraComponent is disposed.");
            }
            CameraComponent_RecalculateMatrices(_rv_self);
        }

        /// <summary>
        /// Passes the address of the argument and the address of a local result, lets the native
        /// function fill the result, and returns the Line3 for a screen position.
        /// </summary>
        public Line3 ScreenToWorld(Vector2 screenPosition)
        {
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_ScreenToWorld. CameraComponent is disposed.");
            }
            Line3 _rv_ret;
            unsafe {
            // The result starts zeroed, so any field the native call does not write comes back as
            // zero.
            _rv_ret = default(Line3);
                // Taking the address of a parameter or local needs no fixed statement, because
                // such variables sit on the stack and the garbage collector never moves them.
                System.IntPtr screenPosition_native = ((System.IntPtr)(&screenPosition));
                System.IntPtr _rv_ret_ptr = ((System.IntPtr)(&_rv_ret));
                CameraComponent_ScreenToWorld(_rv_self, screenPosition_native, _rv_ret_ptr);
            }
            return _rv_ret;
        }

        /// <summary>
        /// Same pattern as ScreenToWorld, but the input is a screen ratio instead of a screen
        /// position.
        /// </summary>
        public Line3 ScreenRatioToWorld(Vector2 screenRatio)
        {
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_ScreenRatioToWorld. CameraComponent is disposed.");
            }
            Line3 _rv_ret;
            unsafe {
            _rv_ret = default(Line3);
                System.IntPtr screenRatio_native = ((System.IntPtr)(&screenRatio));
                System.IntPtr _rv_ret_ptr = ((System.IntPtr)(&_rv_ret));
                CameraComponent_ScreenRatioToWorld(_rv_self, screenRatio_native, _rv_ret_ptr);
            }
            return _rv_ret;
        }

        /// <summary>
        /// This overload also passes the screen size by address and calls the native ScreenToWorld0
        /// entry.
        /// </summary>
        public Line3 ScreenToWorld(Vector2 screenPosition, Vector2 screenSize)
        {
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_ScreenToWorld0. CameraComponent is disposed.");
            }
            Line3 _rv_ret;
            unsafe {
            _rv_ret = default(Line3);
                System.IntPtr screenPosition_native = ((System.IntPtr)(&screenPosition));
                System.IntPtr screenSize_native = ((System.IntPtr)(&screenSize));
                System.IntPtr _rv_ret_ptr = ((System.IntPtr)(&_rv_ret));
                CameraComponent_ScreenToWorld0(_rv_self, screenPosition_native, screenSize_native, _rv_ret_ptr);
            }
            return _rv_ret;
        }

        /// <summary>
        /// Projects a world position for the given screen size and returns the Vector2 the native
        /// call wrote.
        /// </summary>
        public Vector2 WorldToScreen(Vector3 worldPosition, Vector2 screenSize)
        {
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_WorldToScreen. CameraComponent is disposed.");
            }
            Vector2 _rv_ret;
            unsafe {
            _rv_ret = default(Vector2);
                System.IntPtr worldPosition_native = ((System.IntPtr)(&worldPosition));
                System.IntPtr screenSize_native = ((System.IntPtr)(&screenSize));
                System.IntPtr _rv_ret_ptr = ((System.IntPtr)(&_rv_ret));
                CameraComponent_WorldToScreen(_rv_self, worldPosition_native, screenSize_native, _rv_ret_ptr);
            }
            return _rv_ret;
        }

        /// <summary>
        /// The ratio form of WorldToScreen, which needs no screen size.
        /// </summary>
        public Vector2 WorldToScreenRatio(Vector3 worldPosition)
        {
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_WorldToScreenRatio. CameraComponent is disposed.");
            }
            Vector2 _rv_ret;
            unsafe {
            _rv_ret = default(Vector2);
                System.IntPtr worldPosition_native = ((System.IntPtr)(&worldPosition));
                System.IntPtr _rv_ret_ptr = ((System.IntPtr)(&_rv_ret));
                CameraComponent_WorldToScreenRatio(_rv_self, worldPosition_native, _rv_ret_ptr);
            }
            return _rv_ret;
        }

        /// <summary>
        /// Converts a Vector3 from world space to view space using the address-in, address-out
        /// pattern; ViewToWorld below runs the other way.
        /// </summary>
        public Vector3 WorldToView(Vector3 worldPosition)
        {
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_WorldToView. CameraComponent is disposed.");
            }
            Vector3 _rv_ret;
            unsafe {
            _rv_ret = default(Vector3);
                System.IntPtr worldPosition_native = ((System.IntPtr)(&worldPosition));
                System.IntPtr _rv_ret_ptr = ((System.IntPtr)(&_rv_ret));
                CameraComponent_WorldToView(_rv_self, worldPosition_native, _rv_ret_ptr);
            }
            return _rv_ret;
        }

        public Vector3 ViewToWorld(Vector3 viewPosition)
        {
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_ViewToWorld. CameraComponent is disposed.");
            }
            Vector3 _rv_ret;
            unsafe {
            _rv_ret = default(Vector3);
                System.IntPtr viewPosition_native = ((System.IntPtr)(&viewPosition));
                System.IntPtr _rv_ret_ptr = ((System.IntPtr)(&_rv_ret));
                CameraComponent_ViewToWorld(_rv_self, viewPosition_native, _rv_ret_ptr);
            }
            return _rv_ret;
        }

        /// <summary>
        /// Unlike the overloads above, the result is not a local. screenPos is a raw pointer from
        /// the caller, forwarded unchanged, and the native bool becomes the return value.
        /// </summary>
        public bool WorldToScreen(Vector3 worldPosition, Vector2 screenSize, IntPtr screenPos)
        {
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_WorldToScreen0. CameraComponent is disposed.");
            }
            unsafe {
                System.IntPtr worldPosition_native = ((System.IntPtr)(&worldPosition));
                System.IntPtr screenSize_native = ((System.IntPtr)(&screenSize));
                // Returning from inside the unsafe block is fine, because the argument addresses
                // only need to stay valid for the duration of the call.
                return CameraComponent_WorldToScreen0(_rv_self, worldPosition_native, screenSize_native, screenPos);
            }
        }

        /// <summary>
        /// The ratio form of the pointer overload above. The out Vector3 overload of
        /// WorldToScreenRatio calls it with the address of a Vector3 local.
        /// </summary>
        public bool WorldToScreenRatio(Vector3 worldPosition, IntPtr screenPos)
        {
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_WorldToScreenRatio0. CameraComponent is disposed.");
            }
            unsafe {
                System.IntPtr worldPosition_native = ((System.IntPtr)(&worldPosition));
                return CameraComponent_WorldToScreenRatio0(_rv_self, worldPosition_native, screenPos);
            }
        }

        /// <summary>
        /// The third WorldToScreenRatio overload sends both the world position and the screen
        /// displacement by address to WorldToScreenRatio1.
        /// </summary>
        public Vector2 WorldToScreenRatio(Vector3 worldPosition, Vector2 screenDisplacement)
        {
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_WorldToScreenRatio1. CameraComponent is disposed.");
            }
            Vector2 _rv_ret;
            unsafe {
            _rv_ret = default(Vector2);
                System.IntPtr worldPosition_native = ((System.IntPtr)(&worldPosition));
                System.IntPtr screenDisplacement_native = ((System.IntPtr)(&screenDisplacement));
                System.IntPtr _rv_ret_ptr = ((System.IntPtr)(&_rv_ret));
                CameraComponent_WorldToScreenRatio1(_rv_self, worldPosition_native, screenDisplacement_native, _rv_ret_ptr);
            }
            return _rv_ret;
        }

        /// <summary>
        /// Returns the native float as it is, with pos passed by address.
        /// </summary>
        public float GetFrustumWidth(Vector3 pos)
        {
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_GetFrustumWidth. CameraComponent is disposed.");
            }
            unsafe {
                System.IntPtr pos_native = ((System.IntPtr)(&pos));
                return CameraComponent_GetFrustumWidth(_rv_self, pos_native);
            }
        }

        /// <summary>
        /// Native cone test for a world point, with the one-byte bool result returned as a managed
        /// bool.
        /// </summary>
        public bool IsInFrustumCone(Vector3 point)
        {
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_IsInFrustumCone. CameraComponent is disposed.");
            }
            unsafe {
                System.IntPtr point_native = ((System.IntPtr)(&point));
                return CameraComponent_IsInFrustumCone(_rv_self, point_native);
            }
        }

        /// <summary>
        /// Forwards fov unchanged as a float. Unlike the FOV property, it applies no Angle
        /// conversion.
        /// </summary>
        public void BeginFirstPersonView(float fov)
        {
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_BeginFirstPersonView. CameraComponent is disposed.");
            }
            CameraComponent_BeginFirstPersonView(_rv_self, fov);
        }

        public void EndFirstPersonView()
        {
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_EndFirstPersonView. CameraComponent is disposed.");
            }
            CameraComponent_EndFirstPersonView(_rv_self);
        }

        /// <summary>
        /// Forwards width and height unchanged.
        /// </summary>
        public void BeginIsometricView(float width, float height)
        {
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_BeginIsometricView. CameraComponent is disposed.");
            }
            CameraComponent_BeginIsometricView(_rv_self, width, height);
        }

        public void EndIsometricView()
        {
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_EndIsometricView. CameraComponent is disposed.");
            }
            CameraComponent_EndIsometricView(_rv_self);
        }

        /// <summary>
        /// Returns the raw native pointer that FrustumCoord copies its eight corners from.
        /// </summary>
        protected System.IntPtr GetFrustumCoord_private()
        {
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_GetFrustumCoord_private. CameraComponent is disposed.");
            }
            return CameraComponent_GetFrustumCoord_private(_rv_self);
        }

        /// <summary>
        /// Flags may be combined; passing All (3) requests both projection and view.
        /// </summary>
        public void ApplyTransform(CameraComponent.CameraTransformBit transformBits)
        {
            System.IntPtr _rv_self = ((INativeReference)this).Self;
            if (_rv_self == System.IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_ApplyTransform. CameraComponent is disposed.");
            }
            CameraComponent_ApplyTransform(_rv_self, transformBits);
        }

        /// <summary>
        /// Struct-valued getter: the native call writes into a zeroed local through its address,
        /// and the local is returned from inside the unsafe block.
        /// </summary>
        public Vector3 RightVector
        {
            get
            {
                System.IntPtr _rv_self = ((INativeReference)this).Self;
                if (_rv_self == System.IntPtr.Zero)
                {
                    throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_GetRightVector. CameraComponent is disposed.");
                }
                Vector3 _rv_ret;
                unsafe {
                _rv_ret = default(Vector3);
                    System.IntPtr _rv_ret_ptr = ((System.IntPtr)(&_rv_ret));
                    CameraComponent_GetRightVector(_rv_self, _rv_ret_ptr);
                return _rv_ret;
                }
            }
        }

        /// <summary>
        /// The one-line accessors pass Self straight to the native getter or setter and do not
        /// check it for zero themselves.
        /// </summary>
        public CameraComponent.FOVModeType FOVMode { get { CameraComponent.FOVModeType __rv = CameraComponent_GetFOVMode(((INativeReference)this).Self); return __rv; } set { CameraComponent_SetFOVMode(((INativeReference)this).Self, value); } }

        /// <summary>
        /// The read-only matrix properties each return the native Matrix4 by value, so callers get
        /// a struct copy.
        /// </summary>
        public Matrix4 Projection { get { Matrix4 __rv = CameraComponent_GetProjection(((INativeReference)this).Self); return __rv; } }

        public Vector3 UpVector
        {
            get
            {
                System.IntPtr _rv_self = ((INativeReference)this).Self;
                if (_rv_self == System.IntPtr.Zero)
                {
                    throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_GetUpVector. CameraComponent is disposed.");
                }
                Vector3 _rv_ret;
                unsafe {
                _rv_ret = default(Vector3);
                    System.IntPtr _rv_ret_ptr = ((System.IntPtr)(&_rv_ret));
                    CameraComponent_GetUpVector(_rv_self, _rv_ret_ptr);
                return _rv_ret;
                }
            }
        }

        /// <summary>
        /// These hold the clip distances. The public Near and Far forward to them, and the
        /// fast-access path reaches them directly as tokens 11 and 12.
        /// </summary>
        protected float Far_private { get { float __rv = CameraComponent_GetFar_private(((INativeReference)this).Self); return __rv; } set { CameraComponent_SetFar_private(((INativeReference)this).Self, value); } }

        protected float Near_private { get { float __rv = CameraComponent_GetNear_private(((INativeReference)this).Self); return __rv; } set { CameraComponent_SetNear_private(((INativeReference)this).Self, value); } }

        public Matrix4 ViewProjection { get { Matrix4 __rv = CameraComponent_GetViewProjection(((INativeReference)this).Self); return __rv; } }

        /// <summary>
        /// A Vector2 marshalled by address in both directions. The getter zeroes a local and lets
        /// native code fill it; the setter passes the address of its value parameter.
        /// </summary>
        protected Vector2 ProjectionOffset_private
        {
            get
            {
                System.IntPtr _rv_self = ((INativeReference)this).Self;
                if (_rv_self == System.IntPtr.Zero)
                {
                    throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_GetProjectionOffset_private. CameraComponent is disposed.");
                }
                Vector2 _rv_ret;
                unsafe {
                _rv_ret = default(Vector2);
                    System.IntPtr _rv_ret_ptr = ((System.IntPtr)(&_rv_ret));
                    CameraComponent_GetProjectionOffset_private(_rv_self, _rv_ret_ptr);
                return _rv_ret;
                }
            }
            set
            {
                System.IntPtr _rv_self = ((INativeReference)this).Self;
                if (_rv_self == System.IntPtr.Zero)
                {
                    throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_SetProjectionOffset_private. CameraComponent is disposed.");
                }
                unsafe {
                    // value is a by-value copy on the stack, so its address stays valid while the
                    // native side reads the Vector2 from it.
                    System.IntPtr value_native = ((System.IntPtr)(&value));
                    CameraComponent_SetProjectionOffset_private(_rv_self, value_native);
                }
            }
        }

        public Matrix4 ViewProjectionInverse { get { Matrix4 __rv = CameraComponent_GetViewProjectionInverse(((INativeReference)this).Self); return __rv; } }

        public Matrix4 ProjectionInverse { get { Matrix4 __rv = CameraComponent_GetProjectionInverse(((INativeReference)this).Self); return __rv; } }

        /// <summary>
        /// Magnification is forwarded without clamping or conversion.
        /// </summary>
        public float Magnification { get { float __rv = CameraComponent_GetMagnification(((INativeReference)this).Self); return __rv; } set { CameraComponent_SetMagnification(((INativeReference)this).Self, value); } }

        public Vector3 FrontVector
        {
            get
            {
                System.IntPtr _rv_self = ((INativeReference)this).Self;
                if (_rv_self == System.IntPtr.Zero)
                {
                    throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_GetFrontVector. CameraComponent is disposed.");
                }
                Vector3 _rv_ret;
                unsafe {
                _rv_ret = default(Vector3);
                    System.IntPtr _rv_ret_ptr = ((System.IntPtr)(&_rv_ret));
                    CameraComponent_GetFrontVector(_rv_self, _rv_ret_ptr);
                return _rv_ret;
                }
            }
        }

        /// <summary>
        /// IsOrthogonal is forwarded as a one-byte bool in both directions.
        /// </summary>
        public bool IsOrthogonal { get { bool __rv = CameraComponent_GetIsOrthogonal(((INativeReference)this).Self); return __rv; } set { CameraComponent_SetIsOrthogonal(((INativeReference)this).Self, value); } }

        public float AspectRatio { get { float __rv = CameraComponent_GetAspectRatio(((INativeReference)this).Self); return __rv; } set { CameraComponent_SetAspectRatio(((INativeReference)this).Self, value); } }

        /// <summary>
        /// Color crosses by address in both directions, following the same pattern as
        /// ProjectionOffset_private.
        /// </summary>
        public Color ClearColor
        {
            get
            {
                System.IntPtr _rv_self = ((INativeReference)this).Self;
                if (_rv_self == System.IntPtr.Zero)
                {
                    throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_GetClearColor. CameraComponent is disposed.");
                }
                Color _rv_ret;
                unsafe {
                _rv_ret = default(Color);
                    System.IntPtr _rv_ret_ptr = ((System.IntPtr)(&_rv_ret));
                    CameraComponent_GetClearColor(_rv_self, _rv_ret_ptr);
                return _rv_ret;
                }
            }
            set
            {
                System.IntPtr _rv_self = ((INativeReference)this).Self;
                if (_rv_self == System.IntPtr.Zero)
                {
                    throw new ObjectDisposedException(nameof(CameraComponent), "Failed to call CameraComponent_SetClearColor. CameraComponent is disposed.");
                }
                unsafe {
                    System.IntPtr value_native = ((System.IntPtr)(&value));
                    CameraComponent_SetClearColor(_rv_self, value_native);
                }
            }
        }

        /// <summary>
        /// Clear is a one-byte bool forwarded with no managed logic.
        /// </summary>
        public bool Clear { get { bool __rv = CameraComponent_GetClear(((INativeReference)this).Self); return __rv; } set { CameraComponent_SetClear(((INativeReference)this).Self, value); } }

        /// <summary>
        /// Holds the raw radian value wrapped by the public FOV property. Setting FOV_private to
        /// 1.5708 therefore reads back as an FOV of about 90 degrees.
        /// </summary>
        protected float FOV_private { get { float __rv = CameraComponent_GetFOV_private(((INativeReference)this).Self); return __rv; } set { CameraComponent_SetFOV_private(((INativeReference)this).Self, value); } }

        /// <summary>
        /// View is read-only, like Projection.
        /// </summary>
        public Matrix4 View { get { Matrix4 __rv = CameraComponent_GetView(((INativeReference)this).Self); return __rv; } }

        /// <summary>
        /// Sets a property by token. Level 0 means a property of this class. Any higher level is
        /// handed to the base class with one level removed, so level 1 reaches the direct base.
        /// </summary>
        void IFastAccess.SetFastValue(int token, int level, System.Object value)
        {
            if (level != 0)
            {
                base.SetFastValue(token, level - 1, value);
            }
            else
            switch (token)
            {
                // Tokens of read-only values (VerticalFov, HorizontalFov, the direction vectors
                // and the matrices) are accepted and ignored, so setting them neither throws nor
                // changes anything.
                case 4:/*VerticalFov*/
                {
                }
                break;
                case 5:/*HorizontalFov*/
                {
                }
                break;
                case 7:/*RightVector*/
                {
                }
                break;
                case 9:/*Projection*/
                {
                }
                break;
                case 10:/*UpVector*/
                {
                }
                break;
                case 13:/*ViewProjection*/
                {
                }
                break;
                case 15:/*ViewProjectionInverse*/
                {
                }
                break;
                case 16:/*ProjectionInverse*/
                {
                }
                break;
                case 18:/*FrontVector*/
                {
                }
                break;
                case 24:/*View*/
                {
                }
                break;
                // Writable tokens unbox the object to the property's exact type, so a mismatched
                // box throws InvalidCastException; a boxed double sent for Near (token 2) is one
                // example.
                case 1:/*FOV*/
                    FOV = (Angle)value;
                    break;
                case 2:/*Near*/
                    Near = (float)value;
                    break;
                case 3:/*Far*/
                    Far = (float)value;
                    break;
                case 6:/*Main*/
                    Main = (bool)value;
                    break;
                case 8:/*FOVMode*/
                    FOVMode = (CameraComponent.FOVModeType)value;
                    break;
                case 11:/*Far_private*/
                    Far_private = (float)value;
                    break;
                case 12:/*Near_private*/
                    Near_private = (float)value;
                    break;
                case 14:/*ProjectionOffset_private*/
                    ProjectionOffset_private = (Vector2)value;
                    break;
                case 17:/*Magnification*/
                    Magnification = (float)value;
                    break;
                case 19:/*IsOrthogonal*/
                    IsOrthogonal = (bool)value;
                    break;
                case 20:/*AspectRatio*/
                    AspectRatio = (float)value;
                    break;
                case 21:/*ClearColor*/
                    ClearColor = (Color)value;
                    break;
                case 22:/*Clear*/
                    Clear = (bool)value;
                    break;
                case 23:/*FOV_private*/
                    FOV_private = (float)value;
                    break;
                // Any token outside 1 to 24 is rejected with FastAccessException.
                default:
                    throw new FastAccessException(token);
            }
        }

        /// <summary>
        /// Reads a property by token with the same level rule as SetFastValue; value-type results
        /// are boxed into the returned object.
        /// </summary>
        System.Object IFastAccess.GetFastValue(int token, int level)
        {
            System.Object __rv;
            if (level != 0)
            {
                __rv = base.GetFastValue(token, level - 1);
            }
            else
            switch (token)
            {
                // Every token from 1 to 24 is readable here, including the ones SetFastValue
                // ignores.
                case 1:/*FOV*/
                    __rv = FOV;
                    break;
                case 2:/*Near*/
                    __rv = Near;
                    break;
                case 3:/*Far*/
                    __rv = Far;
                    break;
                case 4:/*VerticalFov*/
                    __rv = VerticalFov;
                    break;
                case 5:/*HorizontalFov*/
                    __rv = HorizontalFov;
                    break;
                case 6:/*Main*/
                    __rv = Main;
                    break;
                case 7:/*RightVector*/
                    __rv = RightVector;
                    break;
                case 8:/*FOVMode*/
                    __rv = FOVMode;
                    break;
                case 9:/*Projection*/
                    __rv = Projection;
                    break;
                case 10:/*UpVector*/
                    __rv = UpVector;
                    break;
                case 11:/*Far_private*/
                    __rv = Far_private;
                    break;
                case 12:/*Near_private*/
                    __rv = Near_private;
                    break;
                case 13:/*ViewProjection*/
                    __rv = ViewProjection;
                    break;
                case 14:/*ProjectionOffset_private*/
                    __rv = ProjectionOffset_private;
                    break;
                case 15:/*ViewProjectionInverse*/
                    __rv = ViewProjectionInverse;
                    break;
                case 16:/*ProjectionInverse*/
                    __rv = ProjectionInverse;
                    break;
                case 17:/*Magnification*/
                    __rv = Magnification;
                    break;
                case 18:/*FrontVector*/
                    __rv = FrontVector;
                    break;
                case 19:/*IsOrthogonal*/
                    __rv = IsOrthogonal;
                    break;
                case 20:/*AspectRatio*/
                    __rv = AspectRatio;
                    break;
                case 21:/*ClearColor*/
                    __rv = ClearColor;
                    break;
                case 22:/*Clear*/
                    __rv = Clear;
                    break;
                case 23:/*FOV_private*/
                    __rv = FOV_private;
                    break;
                case 24:/*View*/
                    __rv = View;
                    break;
                default:
                    throw new FastAccessException(token);
            }

            // __rv is assigned on every path that does not throw, either by the base class or by
            // one of the cases.
            return __rv;
        }

        /// <summary>
        /// Shared by all instances and built on first use. It maps (type, property name) keys to
        /// tokens 1 to 24, using the same numbering as the two switch statements.
        /// </summary>
        static Dictionary<Ixtarex.Aspects.FastTokenKey, int> fastTokenIndices;

        /// <summary>
        /// Synchronized on a static method locks on the type. Two threads therefore cannot both see
        /// null and build the dictionary, and lookups are serialized as well.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static int GetFastToken(Ixtarex.Aspects.FastTokenKey fastTokenKey, int level)
        {
            // Lazy initialization on the first call; every later call reuses the same dictionary.
            if (fastTokenIndices == null)
            {
                // A capacity of 24 matches the entry count, so the dictionary does not grow while
                // it is filled.
                fastTokenIndices = new Dictionary<Ixtarex.Aspects.FastTokenKey, int>(24)
                {
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "FOV")] = 1,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "Near")] = 2,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "Far")] = 3,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "VerticalFov")] = 4,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "HorizontalFov")] = 5,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "Main")] = 6,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "RightVector")] = 7,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "FOVMode")] = 8,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "Projection")] = 9,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "UpVector")] = 10,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "Far_private")] = 11,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "Near_private")] = 12,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "ViewProjection")] = 13,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "ProjectionOffset_private")] = 14,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "ViewProjectionInverse")] = 15,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "ProjectionInverse")] = 16,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "Magnification")] = 17,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "FrontVector")] = 18,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "IsOrthogonal")] = 19,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "AspectRatio")] = 20,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "ClearColor")] = 21,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "Clear")] = 22,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "FOV_private")] = 23,
                    [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraComponent", "View")] = 24,
                };
            }

            int rv;
            // A key owned by this class gets the level packed into bits 24 and above. Near at
            // level 0 gives 2, and at level 1 gives 2 | 1 << 24 = 16777218. An unknown key goes to
            // SceneNodeComponent with level plus one, so any match there carries a deeper level.
            if (!fastTokenIndices.TryGetValue(fastTokenKey, out rv))
                rv = SceneNodeComponent.GetFastToken(fastTokenKey, level + 1);
            else
                rv |= level << 24;

            return rv;
        }

    }
}
