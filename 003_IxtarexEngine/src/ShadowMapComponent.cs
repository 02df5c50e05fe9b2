/*
 * Wraps a native shadow-map object from the nativeengine library as an engine component. The
 * constructor creates the native object and keeps its pointer in self, and almost every property
 * or method passes that pointer to a Cdecl entry point. Most wrappers read Self first and throw
 * ObjectDisposedException when it is zero, so calls must come after ConstructNative and before
 * Dispose clears the pointer. Lifecycle hooks tie the native object to its game object and toggle
 * the ShadowMap technique modifier on meshes and static batching, while OnRender pushes the light
 * direction and current camera each frame. The IFastAccess members map member names to integer
 * tokens and assign values through a switch.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Ixtarex.Templates;
using Ixtarex.Aspects;
using Ixtarex.Util;
using System.ComponentModel;

namespace Ixtarex.Engine
{
	/// <summary>
	/// One managed instance owns one native object through self, and the two sides are linked only
	/// through that pointer and the owner pointer sent in OnCreate.
	/// </summary>
	[KeepInHeadlessModeAttribute(false)]
	[ComponentAttribute("Graphics/Shadow Map", true)]
	public class ShadowMapComponent : Component, IDisposable, INativeReference, IFastAccess
	{
		/// <summary>
		/// ConstructNative must run before the four assignments, because each property setter reads
		/// Self and throws ObjectDisposedException while it is still zero. The assignments then
		/// write the default cascade settings into the new native object: 2 cascades, splits of 6
		/// and 24, and an interstice of 8.
		/// </summary>
		public ShadowMapComponent()
		{
			ConstructNative();
			CascadeCount = 2;
			CascadeSplit0 = 6f;
			CascadeSplit1 = 24f;
			CascadeIntersticeSize = 8f;
		}

		/// <summary>
		/// Plain managed auto-property with no native counterpart; OnRender reads it on every
		/// render, and null makes the direction fall back to -Vector3.Up.
		/// </summary>
		public DirectionalLightComponent Light { get; set; }

		/// <summary>
		/// The Category attributes from System.ComponentModel only group properties for
		/// property-grid style editors; the value itself lives in the native object and is fetched
		/// again on every get.
		/// </summary>
		[Category("Offset")]
		public float ConstantOffset 
		{
			get
			{
				return GetConstantOffset();
			}
			set
			{
				SetConstantOffset(value);
			}
		}

		[Category("Offset")]
		public float NormalOffset 
		{
			get
			{
				return GetNormalOffset();
			}
			set
			{
				SetNormalOffset(value);
			}
		}

		/// <summary>
		/// Only splits 0 and 1 have properties; any other index reaches native code only through
		/// GetCascadeSplit and SetCascadeSplit, which pass the index on as is.
		/// </summary>
		[Category("Cascade")]
		public int CascadeCount 
		{
			get
			{
				return GetCascadeCount();
			}
			set
			{
				SetCascadeCount(value);
			}
		}

		[Category("Cascade")]
		public float CascadeSplit0 
		{
			get
			{
				return GetCascadeSplit(0);
			}
			set
			{
				SetCascadeSplit(0, value);
			}
		}

		[Category("Cascade")]
		public float CascadeSplit1 
		{
			get
			{
				return GetCascadeSplit(1);
			}
			set
			{
				SetCascadeSplit(1, value);
			}
		}

		[Category("Cascade")]
		public float CascadeIntersticeSize 
		{
			get
			{
				return GetCascadeIntersticeSize();
			}
			set
			{
				SetCascadeIntersticeSize(value);
			}
		}

		/// <summary>
		/// Goes through protected _private wrappers, which still perform the same disposal check as
		/// the public ones.
		/// </summary>
		[Category("Light Projection Matrix")]
		public bool OverrideNearFar 
		{
			get
			{
				return GetOverrideNearFar_private();
			}
			set
			{
				SetOverrideNearFar_private(value);
			}
		}

		/// <summary>
		/// EnabledIfAttribute refers to OverrideNearFar by a string, so renaming that property
		/// means updating this argument and the one on SceneMaxY by hand.
		/// </summary>
		[Category("Light Projection Matrix")]
		[Ixtarex.Util.EnabledIfAttribute("OverrideNearFar")]
		public float SceneMinY 
		{
			get
			{
				return GetSceneMinY_private();
			}
			set
			{
				SetSceneMinY_private(value);
			}
		}

		[Category("Light Projection Matrix")]
		[Ixtarex.Util.EnabledIfAttribute("OverrideNearFar")]
		public float SceneMaxY 
		{
			get
			{
				return GetSceneMaxY_private();
			}
			set
			{
				SetSceneMaxY_private(value);
			}
		}

		#region RenderingHooks
		/// <summary>
		/// Runs per render: first sets the direction to the negation of the light game object's Up
		/// vector, then hands the camera's native pointer to PrepareShadowMapRender_private.
		/// Example: a light whose Up is (0,1,0) gives a direction of (0,-1,0).
		/// </summary>
		public override void OnRender(RenderInfo renderInfo)
		{
			SetDirection((Light != null ? -Light.GameObject.Up : -Vector3.Up));
			// The direction above is updated even when this check skips preparation, which happens
			// when the render has no camera or its camera is destroyed.
			if (renderInfo.Camera != null && !renderInfo.Camera.Destroyed)
			{
				PrepareShadowMapRender_private(((INativeReference)renderInfo.Camera).Self);
			}
		}
		#endregion

		protected void ShowRenderDebug(bool debugVisible)
		{
		}

		/// <summary>
		/// Only the mesh's native pointer crosses over, taken through the explicit INativeReference
		/// cast; this class keeps no managed list of casters, so the registered set exists only on
		/// the native side.
		/// </summary>
		public void RegisterCaster(MeshComponent meshComponent)
		{
			RegisterCaster_private(((INativeReference)meshComponent).Self);
		}

		public void UnregisterCaster(MeshComponent meshComponent)
		{
			UnregisterCaster_private(((INativeReference)meshComponent).Self);
		}

		/// <summary>
		/// Switches the ShadowMap technique modifier for active meshes and the world's static
		/// batching component. Example: with enable true, a mesh whose ReceiveShadow is false gets
		/// false and one whose ReceiveShadow is true gets true.
		/// </summary>
		public void SetShadowMapTechniqueModifierEnable(bool enable)
		{
			foreach (MeshComponent meshComponent in World.EnumerateActiveComponents<MeshComponent>())
			{
				// A mesh that does not receive shadows always gets false, so enabling never turns
				// the modifier on for it, while disabling turns it off for every mesh.
				meshComponent.SetTechniqueModifierEnable("ShadowMap", meshComponent.ReceiveShadow ? enable : false);
			}

			// The static batching component gets enable unchanged, with no ReceiveShadow filter,
			// and is skipped when the world has none.
			StaticBatchingComponent staticBatchingComponent = World.StaticBatchingComponent;
			if (staticBatchingComponent != null)
			{
				staticBatchingComponent.SetTechniqueModifierEnable("ShadowMap", enable);
			}
		}

		#region Component overriding
		/// <summary>
		/// Links the native object to its owning game object, then applies the static
		/// EnableShadowMap switch before testing Enabled. When the switch is false the component is
		/// disabled here, so the modifier is not switched on at creation.
		/// </summary>
		protected override void OnCreate()
		{
			// Owner_private has only a setter, and it reads Self directly, so this assignment
			// relies on ConstructNative having already run.
			Owner_private = ((INativeReference)GameObject).Self;
			if (!EnableShadowMap)
			{
				Enabled = false;
			}
			if (Enabled)
			{
				SetShadowMapTechniqueModifierEnable(true);
			}
		}

		/// <summary>
		/// Order is base activation, then the managed technique modifiers, then the native activate
		/// call; OnDeactivate keeps the same order with false and the native deactivate call.
		/// </summary>
		public override void OnActivate()
		{
			base.OnActivate();
			SetShadowMapTechniqueModifierEnable(true);
			OnActivate_private();
		}

		public override void OnDeactivate()
		{
			base.OnDeactivate();
			SetShadowMapTechniqueModifierEnable(false);
			OnDeactivate_private();
		}
		#endregion

		/// <summary>
		/// Stored natively as an int: the getter casts the returned int back to DepthPixelFormat
		/// and the setter converts through ToInt. A native value that matches no member still comes
		/// back as an unnamed enum value rather than failing.
		/// </summary>
		public DepthPixelFormat PixelFormat
		{
			get
			{
				return (DepthPixelFormat)GetDepthPixelFormat_private();
			}
			set
			{
				SetDepthPixelFormat_private(value.ToInt());
			}
		}

		/// <summary>
		/// Explicit interface implementation, so callers must cast to INativeReference, as every
		/// wrapper here does; it returns zero before construction and after CloseHandle, which is
		/// the value the disposal checks test.
		/// </summary>
		[TemplateIgnore(true)]
		IntPtr INativeReference.Self
		{
			get
			{
				return self;
			}
		}

		/// <summary>
		/// Decides ownership: when false, CloseHandle leaves the native object alone and only the
		/// managed wrapper goes away.
		/// </summary>
		private bool autoDestroy = true;

		/// <summary>
		/// Raised by Dispose2 only on an explicit dispose and before CloseHandle, so handlers still
		/// see a live Self.
		/// </summary>
		protected event Action Disposing;

		/// <summary>
		/// Takes a native pointer and records whether this wrapper owns it. A non-owning wrapper
		/// also has finalization suppressed, so it never prints the undisposed warning.
		/// </summary>
		protected void InitSelf(IntPtr _self, bool autoDestroy = true)
		{
			self = _self;
			this.autoDestroy = autoDestroy;
			if (!autoDestroy)
			{
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// Destroys the native object only when this wrapper owns it and the pointer is still set.
		/// </summary>
		private void CloseHandle()
		{
			if (self != IntPtr.Zero && autoDestroy)
			{
				ShadowMapComponent_Destruct(self);
				
				// Zeroing after destruction makes a second call a no-op and makes every later
				// checked wrapper throw ObjectDisposedException instead of passing an old pointer.
				self = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Zero means no live native object; every checked wrapper reads it through
		/// INativeReference.Self and tests it before calling native code.
		/// </summary>
		[TemplateIgnore(true)]
		private IntPtr self;
		/// <summary>
		/// Set once by Dispose2 so that the Disposing event and CloseHandle run at most one time,
		/// however often Dispose is called.
		/// </summary>
		private bool disposed;

		/// <summary>
		/// Both Dispose entry points end here; suppressing finalization afterwards keeps the
		/// finalizer's warning from printing for a disposed object.
		/// </summary>
		void IDisposable.Dispose()
		{
			Dispose2(true);
			System.GC.SuppressFinalize(this);
		}
		public void Dispose()
		{
			((IDisposable)this).Dispose();
		}

		/// <summary>
		/// disposing is true only on the path from Dispose, so only that path raises Disposing,
		/// while CloseHandle and the flag update run in either case.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					// Copying the event to a local before the null test means a handler removed
					// between the test and the call cannot cause a null invocation.
					Action action = Disposing;
					if (action != null)
					{
						action();
					}
				}
				CloseHandle();
				disposed = true;
			}
		}

		/// <summary>
		/// Reached only when neither Dispose nor InitSelf suppressed finalization, and all it does
		/// is write a console warning.
		/// </summary>
		~ShadowMapComponent()
		{
			Console.WriteLine("WARNING: Object of type ShadowMapComponent was not disposed");
		}

		/// <summary>
		/// Virtual and called from the constructor, so an override runs before any derived
		/// constructor body; this version creates a fresh native object and takes ownership with
		/// autoDestroy true.
		/// </summary>
		protected virtual void ConstructNative()
		{
			InitSelf(ShadowMapComponent_Construct(), true);
		}

		/// <summary>
		/// Every entry point uses Cdecl on nativeengine and takes the native pointer first, except
		/// Construct and the two UseSampler2DShadow functions.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_Destruct(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr ShadowMapComponent_Construct();

		/// <summary>
		/// Shows the checked wrapper used throughout: Self is read once into a local, a zero value
		/// throws ObjectDisposedException naming the native function, and otherwise the call is
		/// forwarded unchanged.
		/// </summary>
		protected int GetDepthPixelFormat_private()
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_GetDepthPixelFormat_private. ShadowMapComponent is disposed.");
			}
			return ShadowMapComponent_GetDepthPixelFormat_private(intPtr);
		}

		protected void SetDepthPixelFormat_private(int pixelFormat)
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_SetDepthPixelFormat_private. ShadowMapComponent is disposed.");
			}
			ShadowMapComponent_SetDepthPixelFormat_private(intPtr, pixelFormat);
		}

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int ShadowMapComponent_GetShadowMapSize(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_SetShadowMapSize(IntPtr self, int shadowMapSize);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_GetColor(IntPtr self, IntPtr ret);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_SetColor(IntPtr self, IntPtr value);

		/// <summary>
		/// MarshalAs U1 marshals the bool as a single byte, instead of the default four-byte Win32
		/// BOOL.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool ShadowMapComponent_GetEnableStabilizer(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_SetEnableStabilizer(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int ShadowMapComponent_GetDepthPixelFormat_private(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_SetDepthPixelFormat_private(IntPtr self, int pixelFormat);

		/// <summary>
		/// Native code writes the vector through the address of result; result is a stack local, so
		/// it cannot move during the call, and it starts as default so any field left unwritten
		/// reads as zero.
		/// </summary>
		public unsafe Vector3 GetDirection()
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_GetDirection. ShadowMapComponent is disposed.");
			}
			Vector3 result = default(Vector3);
			ShadowMapComponent_GetDirection(intPtr, new IntPtr(&result));
			return result;
		}

		/// <summary>
		/// Passes the address of the by-value parameter, so native code reads a copy and the
		/// caller's vector is untouched.
		/// </summary>
		public unsafe void SetDirection(Vector3 value)
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_SetDirection. ShadowMapComponent is disposed.");
			}
			ShadowMapComponent_SetDirection(intPtr, new IntPtr(&value));
		}

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_GetDirection(IntPtr self, IntPtr ret);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_SetDirection(IntPtr self, IntPtr value);

		public float GetConstantOffset()
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_GetConstantOffset. ShadowMapComponent is disposed.");
			}
			return ShadowMapComponent_GetConstantOffset(intPtr);
		}

		public void SetConstantOffset(float value)
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_SetConstantOffset. ShadowMapComponent is disposed.");
			}
			ShadowMapComponent_SetConstantOffset(intPtr, value);
		}

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern float ShadowMapComponent_GetConstantOffset(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_SetConstantOffset(IntPtr self, float value);

		public float GetNormalOffset()
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_GetNormalOffset. ShadowMapComponent is disposed.");
			}
			return ShadowMapComponent_GetNormalOffset(intPtr);
		}

		public void SetNormalOffset(float value)
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_SetNormalOffset. ShadowMapComponent is disposed.");
			}
			ShadowMapComponent_SetNormalOffset(intPtr, value);
		}

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern float ShadowMapComponent_GetNormalOffset(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_SetNormalOffset(IntPtr self, float value);

		public int GetCascadeCount()
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_GetCascadeCount. ShadowMapComponent is disposed.");
			}
			return ShadowMapComponent_GetCascadeCount(intPtr);
		}

		public void SetCascadeCount(int cascadeCount)
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_SetCascadeCount. ShadowMapComponent is disposed.");
			}
			ShadowMapComponent_SetCascadeCount(intPtr, cascadeCount);
		}

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int ShadowMapComponent_GetCascadeCount(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_SetCascadeCount(IntPtr self, int cascadeCount);

		/// <summary>
		/// The cascade index goes to native code as given; only the disposal state is checked on
		/// the managed side.
		/// </summary>
		public float GetCascadeSplit(int cascadeIdx)
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_GetCascadeSplit. ShadowMapComponent is disposed.");
			}
			return ShadowMapComponent_GetCascadeSplit(intPtr, cascadeIdx);
		}

		public void SetCascadeSplit(int cascadeIdx, float value)
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_SetCascadeSplit. ShadowMapComponent is disposed.");
			}
			ShadowMapComponent_SetCascadeSplit(intPtr, cascadeIdx, value);
		}

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern float ShadowMapComponent_GetCascadeSplit(IntPtr self, int cascadeIdx);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_SetCascadeSplit(IntPtr self, int cascadeIdx, float value);

		public float GetCascadeIntersticeSize()
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_GetCascadeIntersticeSize. ShadowMapComponent is disposed.");
			}
			return ShadowMapComponent_GetCascadeIntersticeSize(intPtr);
		}

		public void SetCascadeIntersticeSize(float intersticeSize)
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_SetCascadeIntersticeSize. ShadowMapComponent is disposed.");
			}
			ShadowMapComponent_SetCascadeIntersticeSize(intPtr, intersticeSize);
		}

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern float ShadowMapComponent_GetCascadeIntersticeSize(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_SetCascadeIntersticeSize(IntPtr self, float intersticeSize);

		protected void RegisterCaster_private(IntPtr caster)
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_RegisterCaster_private. ShadowMapComponent is disposed.");
			}
			ShadowMapComponent_RegisterCaster_private(intPtr, caster);
		}

		protected void UnregisterCaster_private(IntPtr caster)
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_UnregisterCaster_private. ShadowMapComponent is disposed.");
			}
			ShadowMapComponent_UnregisterCaster_private(intPtr, caster);
		}

		/// <summary>
		/// OnRender calls this only after its camera check, so the pointer comes from a camera that
		/// was not destroyed at that moment.
		/// </summary>
		protected void PrepareShadowMapRender_private(IntPtr cameraComponent)
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_PrepareShadowMapRender_private. ShadowMapComponent is disposed.");
			}
			ShadowMapComponent_PrepareShadowMapRender_private(intPtr, cameraComponent);
		}

		protected void RenderDebug_private()
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_RenderDebug_private. ShadowMapComponent is disposed.");
			}
			ShadowMapComponent_RenderDebug_private(intPtr);
		}

		/// <summary>
		/// Write-only, and set only by OnCreate and by fast-access token 18.
		/// </summary>
		protected IntPtr Owner_private
		{
			set
			{
				ShadowMapComponent_SetOwner_private(((INativeReference)this).Self, value);
			}
		}

		/// <summary>
		/// Runs last in OnActivate, after the managed technique modifiers have been switched on.
		/// </summary>
		protected void OnActivate_private()
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_OnActivate_private. ShadowMapComponent is disposed.");
			}
			ShadowMapComponent_OnActivate_private(intPtr);
		}

		/// <summary>
		/// Runs last in OnDeactivate, after the managed technique modifiers have been switched off.
		/// </summary>
		protected void OnDeactivate_private()
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_OnDeactivate_private. ShadowMapComponent is disposed.");
			}
			ShadowMapComponent_OnDeactivate_private(intPtr);
		}

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_RegisterCaster_private(IntPtr self, IntPtr caster);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_UnregisterCaster_private(IntPtr self, IntPtr caster);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_PrepareShadowMapRender_private(IntPtr self, IntPtr cameraComponent);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_RenderDebug_private(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_SetOwner_private(IntPtr self, IntPtr gameObjectOwner);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_OnActivate_private(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_OnDeactivate_private(IntPtr self);

		/// <summary>
		/// Uses the same address-passing scheme as GetDirection and SetDirection: the getter lets
		/// native code fill a default Color on the stack, and the setter passes the address of the
		/// value parameter.
		/// </summary>
		public unsafe Color Color 
		{
			get
			{
				IntPtr intPtr = ((INativeReference)this).Self;
				if (intPtr == IntPtr.Zero)
				{
					throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_GetColor. ShadowMapComponent is disposed.");
				}
				Color result = default(Color);
				ShadowMapComponent_GetColor(intPtr, new IntPtr(&result));
				return result;
			}
			set
			{
				IntPtr intPtr = ((INativeReference)this).Self;
				if (intPtr == IntPtr.Zero)
				{
					throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_SetColor. ShadowMapComponent is disposed.");
				}
				ShadowMapComponent_SetColor(intPtr, new IntPtr(&value));
			}
			
		}

		public bool EnableStabilizer 
		{
			get
			{
				return ShadowMapComponent_GetEnableStabilizer(((INativeReference)this).Self);
			}
			set
			{
				ShadowMapComponent_SetEnableStabilizer(((INativeReference)this).Self, value);
			}
		}

		public int ShadowMapSize
		{
			get
			{
				return ShadowMapComponent_GetShadowMapSize(((INativeReference)this).Self);
			}
			set
			{
				ShadowMapComponent_SetShadowMapSize(((INativeReference)this).Self, value);
			}
		}

		/// <summary>
		/// No instance pointer is taken, unlike the other entry points.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool ShadowMapComponent_GetUseSampler2DShadow();

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_SetUseSampler2DShadow([MarshalAs(UnmanagedType.U1)] bool use);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool ShadowMapComponent_GetOverrideNearFar_private(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_SetOverrideNearFar_private(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern float ShadowMapComponent_GetSceneMinY_private(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_SetSceneMinY_private(IntPtr self, float value);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern float ShadowMapComponent_GetSceneMaxY_private(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ShadowMapComponent_SetSceneMaxY_private(IntPtr self, float value);

		/// <summary>
		/// Static because the native functions take no pointer, so the setting is not held per
		/// component but shared by every instance.
		/// </summary>
		public static bool UseSampler2DShadow 
		{
			get
			{
				return ShadowMapComponent_GetUseSampler2DShadow();
			}
			set
			{
				ShadowMapComponent_SetUseSampler2DShadow(value);
			}
		}

		protected bool GetOverrideNearFar_private()
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_GetOverrideNearFar_private. ShadowMapComponent is disposed.");
			}
			return ShadowMapComponent_GetOverrideNearFar_private(intPtr);
		}

		protected void SetOverrideNearFar_private([MarshalAs(UnmanagedType.U1)] bool value)
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_SetOverrideNearFar_private. ShadowMapComponent is disposed.");
			}
			ShadowMapComponent_SetOverrideNearFar_private(intPtr, value);
		}

		protected float GetSceneMinY_private()
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_GetSceneMinY_private. ShadowMapComponent is disposed.");
			}
			return ShadowMapComponent_GetSceneMinY_private(intPtr);
		}

		protected void SetSceneMinY_private(float value)
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_SetSceneMinY_private. ShadowMapComponent is disposed.");
			}
			ShadowMapComponent_SetSceneMinY_private(intPtr, value);
		}

		protected float GetSceneMaxY_private()
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_GetSceneMaxY_private. ShadowMapComponent is disposed.");
			}
			return ShadowMapComponent_GetSceneMaxY_private(intPtr);
		}

		protected void SetSceneMaxY_private(float value)
		{
			IntPtr intPtr = ((INativeReference)this).Self;
			if (intPtr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("ShadowMapComponent", "Failed to call ShadowMapComponent_SetSceneMaxY_private. ShadowMapComponent is disposed.");
			}
			ShadowMapComponent_SetSceneMaxY_private(intPtr, value);
		}

		/// <summary>
		/// Each member reaches native code as its integer value through PixelFormat, so changing a
		/// number here changes what native code receives.
		/// </summary>
		public enum DepthPixelFormat
		{
			Depth16 = 120,
			Depth16_NonLinear = 121,
			Depth24 = 122,
			Depth32 = 123,
			Depth32f = 124
		}

		/// <summary>
		/// Static switch read only in OnCreate, so changing it affects components created
		/// afterwards and leaves existing ones as they are.
		/// </summary>
		public static bool EnableShadowMap = true;

		#region Fast access

		/// <summary>
		/// Shared across all instances and filled lazily by GetFastToken; stays null until the first lookup.
		/// </summary>
		private static Dictionary<FastTokenKey, int> fastTokens;

		/// <summary>
		/// level counts how many classes up the hierarchy the member lives. A non-zero level goes
		/// to SetBaseFastValue with level reduced by one, and zero resolves the token against this
		/// class's table from GetFastToken. Field tokens 1 to 5 write backing fields directly,
		/// while property tokens go through the setters and so reach native code and its disposal
		/// checks.
		/// </summary>
		void IFastAccess.SetFastValue(int token, int level, object value)
		{
			if (level != 0)
			{
				SetBaseFastValue(token, level - 1, value);
				return;
			}
			switch (token)
			{
				// Unknown tokens throw, while token 16, the read-only Self, is accepted and
				// ignored.
				default: throw new FastAccessException(token);
				case 16: break;
				#region Field access
				case 1:
				{
					// Writing self directly skips InitSelf, so autoDestroy and the finalization
					// state stay as they were.
					this.self = (IntPtr)value;
					break;
				}
				case 2:
				{
					this.Disposing = (Action)value;
					break;
				}
				case 3:
				{
					this.autoDestroy = (Boolean)value;
					break;
				}
				case 4:
				{
					this.disposed = (Boolean)value;
					break;
				}
				case 5:
				{
					this.Light = (DirectionalLightComponent)value;
					break;
				}
				#endregion
				#region Property access
				// Each cast unboxes, so value must be a boxed value of exactly that type: a boxed
				// Single works for token 6, but a boxed double throws InvalidCastException.
				case 6:
				{
					this.ConstantOffset = (Single)value;
					break;
				}
				case 7:
				{
					this.NormalOffset = (Single)value;
					break;
				}
				case 8:
				{
					this.CascadeCount = (Int32)value;
					break;
				}
				case 9:
				{
					this.CascadeSplit0 = (Single)value;
					break;
				}
				case 10:
				{
					this.CascadeSplit1 = (Single)value;
					break;
				}
				case 11:
				{
					this.CascadeIntersticeSize = (Single)value;
					break;
				}
				case 12:
				{
					this.OverrideNearFar = (Boolean)value;
					break;
				}
				case 13:
				{
					this.SceneMinY = (Single)value;
					break;
				}
				case 14:
				{
					this.SceneMaxY = (Single)value;
					break;
				}
				case 15:
				{
					this.PixelFormat = (DepthPixelFormat)value;
					break;
				}
				case 17:
				{
					this.Color = (Color)value;
					break;
				}
				case 18:
				{
					this.Owner_private = (IntPtr)value;
					break;
				}
				case 19:
				{
					this.EnableStabilizer = (Boolean)value;
					break;
				}
				case 20:
				{
					this.ShadowMapSize = (Int32)value;
					break;
				}
				#endregion
			}
		}
		/// <summary>
		/// MethodImplOptions.Synchronized on a static method locks on the type, so the lazy build
		/// of the table happens once and lookups are serialized across threads.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		protected static int GetFastToken(Ixtarex.Aspects.FastTokenKey fastTokenKey, int level)
		{
			if (fastTokens == null)
			{
				// Capacity 20 matches the twenty entries. Each key pairs the assembly-qualified
				// type string with a member name, and the explicit Self member is keyed by its
				// full interface name.
				fastTokens = new Dictionary<FastTokenKey, int>(20)
				{
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "self")] = 1,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "Disposing")] = 2,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "autoDestroy")] = 3,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "disposed")] = 4,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "Light")] = 5,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "ConstantOffset")] = 6,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "NormalOffset")] = 7,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "CascadeCount")] = 8,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "CascadeSplit0")] = 9,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "CascadeSplit1")] = 10,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "CascadeIntersticeSize")] = 11,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "OverrideNearFar")] = 12,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "SceneMinY")] = 13,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "SceneMaxY")] = 14,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "PixelFormat")] = 15,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "Ixtarex.Engine.INativeReference.Self")] = 16,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "Color")] = 17,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "Owner_private")] = 18,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "EnableStabilizer")] = 19,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ShadowMapComponent", "ShadowMapSize")] = 20,
				};
			}

			int result;
			// A miss defers to Component.GetFastToken with level plus one, so a member declared in
			// the base class is tagged as one level further up.
			if (!fastTokens.TryGetValue(fastTokenKey, out result))
				return Component.GetFastToken(fastTokenKey, level + 1);
			// On a hit the token occupies the low 24 bits and level the bits above. Example:
			// SceneMinY asked for at level 0 gives 13, and at level 2 gives 13 | (2 << 24) =
			// 33554445.
			return result | (level << 24);
		}

		#endregion
	}
}
