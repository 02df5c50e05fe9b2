/*
 * Connects the animation binder component to a native engine library through P/Invoke and exposes
 * those calls as guarded methods and properties. ConstructNative creates the native object and
 * hands its pointer to InitSelf, and every later native call takes that pointer, read from Self,
 * as its first argument. The wrapper methods throw once Self is IntPtr.Zero, while the property
 * accessors call through without that check. A token table maps member names to small integers,
 * and SetFastValue and GetFastValue use those integers in a switch to read and write fields and
 * properties, passing other levels down to the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Ixtarex.Aspects;
using Ixtarex.Sequences;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	public partial class AnimationBinderComponent
	{
		#region DllImports

		/// <summary>
		/// Each import binds to the exported symbol of the same name in the native library and uses
		/// the C calling convention; a missing export shows up only when the method is first
		/// called, as an EntryPointNotFoundException.
		/// </summary>
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_Construct", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr AnimationBinderComponent_Construct();
		
		/// <summary>
		/// Bools here are marshalled as a single byte (U1) rather than the default four-byte Win32
		/// BOOL, so the native side must take a one-byte bool; UID goes across as a null-terminated
		/// ANSI string, the DllImport default.
		/// </summary>
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_BindAnimationToNode_private", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimationBinderComponent_BindAnimationToNode_private(IntPtr self, IntPtr gameObject, IntPtr animatorSet, [MarshalAs(UnmanagedType.U1)] bool isAnimPackage, string UID);
		
		/// <summary>
		/// Returns a pointer to a native character buffer, not a managed string; GetClipName
		/// converts it.
		/// </summary>
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_GetClipName", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr AnimationBinderComponent_GetClipName(IntPtr self, int idx);
		
		/// <summary>
		/// The result is passed through unchecked by the wrapper, so callers compare it with
		/// ClipCount themselves, as the CurrentClipName setter does.
		/// </summary>
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_GetClipIndex", CallingConvention = CallingConvention.Cdecl)]
		private static extern int AnimationBinderComponent_GetClipIndex(IntPtr self, string name);
		
		/// <summary>
		/// Upper bound for every idx or clip argument in this class: CurrentClip_Values queries
		/// names for indices 0 to ClipCount - 1.
		/// </summary>
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_GetClipCount", CallingConvention = CallingConvention.Cdecl)]
		private static extern int AnimationBinderComponent_GetClipCount(IntPtr self);

		/// <summary>
		/// Backing calls for the protected CurrentClip_private property, which the public
		/// CurrentClip property forwards to.
		/// </summary>
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_SetCurrentClip_private", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimationBinderComponent_SetCurrentClip_private(IntPtr self, int value);
		
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_GetCurrentClip_private", CallingConvention = CallingConvention.Cdecl)]
		private static extern int AnimationBinderComponent_GetCurrentClip_private(IntPtr self);
		
		/// <summary>
		/// Length of whichever clip is current; it is the upper end of the Range on TimeMS and
		/// scales the random start offset in OnStart.
		/// </summary>
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_GetCurrentClipLength", CallingConvention = CallingConvention.Cdecl)]
		private static extern float AnimationBinderComponent_GetCurrentClipLength(IntPtr self);
		
		/// <summary>
		/// The return value is read as one byte, matching the U1 parameter convention used by the
		/// other imports.
		/// </summary>
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_HasMaterialAnimationTrack", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool AnimationBinderComponent_HasMaterialAnimationTrack(IntPtr self);
		
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_GetClipStartTime", CallingConvention = CallingConvention.Cdecl)]
		private static extern float AnimationBinderComponent_GetClipStartTime(IntPtr self, int idx);
		
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_GetClipEndTime", CallingConvention = CallingConvention.Cdecl)]
		private static extern float AnimationBinderComponent_GetClipEndTime(IntPtr self, int idx);
		
		/// <summary>
		/// Time is exposed twice, through the TimeMS pair and the Time pair;
		/// ICinematicPlayable.Play writes the millisecond form, while OnStart writes Time.
		/// </summary>
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_SetTimeMS", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimationBinderComponent_SetTimeMS(IntPtr self, float value);
		
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_GetTimeMS", CallingConvention = CallingConvention.Cdecl)]
		private static extern float AnimationBinderComponent_GetTimeMS(IntPtr self);
		
		/// <summary>
		/// Lower bound named by the Range attribute on TimeMS.
		/// </summary>
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_GetTimeMSMin", CallingConvention = CallingConvention.Cdecl)]
		private static extern float AnimationBinderComponent_GetTimeMSMin(IntPtr self);
		
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_SetTime", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimationBinderComponent_SetTime(IntPtr self, float value);
		
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_GetTime", CallingConvention = CallingConvention.Cdecl)]
		private static extern float AnimationBinderComponent_GetTime(IntPtr self);

		/// <summary>
		/// Backs Loop_private; the public Loop property also keeps a managed copy so Initialize can
		/// push it again after a bind.
		/// </summary>
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_GetLoop_private", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool AnimationBinderComponent_GetLoop_private(IntPtr self);
		
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_SetLoop_private", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimationBinderComponent_SetLoop_private(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool loop);
		
		/// <summary>
		/// BeginPlay writes 0 through this pair and EndPlay restores the value saved before it.
		/// </summary>
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_GetTimeScale", CallingConvention = CallingConvention.Cdecl)]
		private static extern float AnimationBinderComponent_GetTimeScale(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_SetTimeScale", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimationBinderComponent_SetTimeScale(IntPtr self, float timeScale);

		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_GetClipLength", CallingConvention = CallingConvention.Cdecl)]
		private static extern float AnimationBinderComponent_GetClipLength(IntPtr self, int clip);

		/// <summary>
		/// Called from OnActivate; the matching deactivate import is called from OnDeactivate.
		/// </summary>
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_Activate_private", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimationBinderComponent_Activate_private(IntPtr self);
		
		[DllImport("nativeengine", EntryPoint = "AnimationBinderComponent_Deactivate_private", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AnimationBinderComponent_Deactivate_private(IntPtr self);

		#endregion
		
		#region Constructors and Destructors
		
		/// <summary>
		/// AnimationBinderComponent parameterless constructor.
		/// </summary>
		protected override void ConstructNative()
		{
			// The constructed native pointer becomes Self; every wrapper below reads it back and
			// treats IntPtr.Zero as disposed.
			this.InitSelf(AnimationBinderComponent_Construct(), true);
		}

		#endregion

		#region Functions

		/// <summary>
		/// Function BindAnimationToNode_private.
		/// </summary>
		/// <param name="gameObject">The gameObject of type GameObject.</param>
		/// <param name="animatorSet">The animatorSet of type ColladaAnimationSet.</param>
		/// <param name="isAnimPackage">The isAnimPackage of type Boolean.</param>
		/// <param name="UID">The UID of type String.</param>
		protected void BindAnimationToNode_private(IntPtr gameObject, IntPtr animatorSet, [MarshalAs(UnmanagedType.U1)] bool isAnimPackage, string UID)
		{
			// Self is read once into a local so the disposal check and the native call use the
			// same pointer; each method below repeats this pattern.
			IntPtr self = this.Self;
			if (self == IntPtr.Zero)
			{
				throw new ObjectDisposedException("AnimationBinderComponent", "Failed to call AnimationBinderComponent_BindAnimationToNode_private. AnimationBinderComponent is disposed.");
			}
			// gameObject is the owning GameObject's native pointer, supplied by the
			// BindAnimationToNode helper, which also replaces '#' in UID with '_' before calling
			// here.
			AnimationBinderComponent_BindAnimationToNode_private(self, gameObject, animatorSet, isAnimPackage, UID);
		}

		/// <summary>
		/// Function GetClipName.
		/// </summary>
		/// <param name="idx">The idx of type Int32.</param>
		public string GetClipName(int idx)
		{
			IntPtr self = this.Self;
			if (self == IntPtr.Zero)
			{
				throw new ObjectDisposedException("AnimationBinderComponent", "Failed to call AnimationBinderComponent_GetClipName. AnimationBinderComponent is disposed.");
			}
			// PtrToStringAnsi copies the native characters into a new managed string; if the
			// native call returns IntPtr.Zero the result is null.
			return Marshal.PtrToStringAnsi(AnimationBinderComponent_GetClipName(self, idx));
		}

		/// <summary>
		/// Function GetClipIndex.
		/// </summary>
		/// <param name="name">The name of type String.</param>
		public int GetClipIndex(string name)
		{
			IntPtr self = this.Self;
			if (self == IntPtr.Zero)
			{
				throw new ObjectDisposedException("AnimationBinderComponent", "Failed to call AnimationBinderComponent_GetClipIndex. AnimationBinderComponent is disposed.");
			}
			// No range check here: the CurrentClipName setter tests the returned index against 0
			// to ClipCount - 1 before using it.
			return AnimationBinderComponent_GetClipIndex(self, name);
		}

		/// <summary>
		/// Function HasMaterialAnimationTrack.		
		/// </summary>
		public bool HasMaterialAnimationTrack()
		{
			IntPtr self = this.Self;
			if (self == IntPtr.Zero)
			{
				throw new ObjectDisposedException("AnimationBinderComponent", "Failed to call AnimationBinderComponent_HasMaterialAnimationTrack. AnimationBinderComponent is disposed.");
			}
			return AnimationBinderComponent_HasMaterialAnimationTrack(self);
		}

		/// <summary>
		/// Function GetClipStartTime.
		/// </summary>
		/// <param name="idx">The idx of type Int32.</param>
		public float GetClipStartTime(int idx)
		{
			IntPtr self = this.Self;
			if (self == IntPtr.Zero)
			{
				throw new ObjectDisposedException("AnimationBinderComponent", "Failed to call AnimationBinderComponent_GetClipStartTime. AnimationBinderComponent is disposed.");
			}
			return AnimationBinderComponent_GetClipStartTime(self, idx);
		}

		/// <summary>
		/// Function GetClipEndTime.
		/// </summary>
		/// <param name="idx">The idx of type Int32.</param>
		public float GetClipEndTime(int idx)
		{
			IntPtr self = this.Self;
			if (self == IntPtr.Zero)
			{
				throw new ObjectDisposedException("AnimationBinderComponent", "Failed to call AnimationBinderComponent_GetClipEndTime. AnimationBinderComponent is disposed.");
			}
			return AnimationBinderComponent_GetClipEndTime(self, idx);
		}

		/// <summary>
		/// Function GetClipLength.
		/// </summary>
		/// <param name="clip">The clip of type Int32.</param>
		public float GetClipLength(int clip)
		{
			IntPtr self = this.Self;
			if (self == IntPtr.Zero)
			{
				throw new ObjectDisposedException("AnimationBinderComponent", "Failed to call AnimationBinderComponent_GetClipLength. AnimationBinderComponent is disposed.");
			}
			// Takes an explicit clip index, unlike CurrentClipLength, which measures the current
			// clip.
			return AnimationBinderComponent_GetClipLength(self, clip);
		}

		/// <summary>
		/// Function Activate_private.		
		/// </summary>
		protected void Activate_private()
		{
			IntPtr self = this.Self;
			if (self == IntPtr.Zero)
			{
				throw new ObjectDisposedException("AnimationBinderComponent", "Failed to call AnimationBinderComponent_Activate_private. AnimationBinderComponent is disposed.");
			}
			AnimationBinderComponent_Activate_private(self);
		}

		/// <summary>
		/// Function Deactivate_private.		
		/// </summary>
		protected void Deactivate_private()
		{
			IntPtr self = this.Self;
			if (self == IntPtr.Zero)
			{
				throw new ObjectDisposedException("AnimationBinderComponent", "Failed to call AnimationBinderComponent_Deactivate_private. AnimationBinderComponent is disposed.");
			}
			AnimationBinderComponent_Deactivate_private(self);
		}
		
		#endregion
		
		#region Properties

		/// <summary>
		/// Gets CurrentClipLength.
		/// </summary>
		[Scriptable]
		public float CurrentClipLength
		{
			// Unlike the methods above, the property accessors pass Self straight to native code
			// with no IntPtr.Zero check, so they must only be used while the native object exists.
			get
			{
				return AnimationBinderComponent_GetCurrentClipLength(Self);
			}
		}

		/// <summary>
		/// Gets and sets TimeScale.
		/// </summary>
		public float TimeScale
		{
			get
			{
				return AnimationBinderComponent_GetTimeScale(Self);
			}
			set
			{
				// Initialize reads and writes this back after every successful bind, so the native
				// animator receives the current scale again.
				AnimationBinderComponent_SetTimeScale(Self, value);
			}
		}
		
		/// <summary>
		/// Gets and sets Loop_private.
		/// </summary>
		protected bool Loop_private
		{
			get
			{
				return AnimationBinderComponent_GetLoop_private(Self);
			}
			set
			{
				// Loop writes here as well as to its managed field; the two diverge only if this
				// setter is used directly or through fast-access token 21.
				AnimationBinderComponent_SetLoop_private(Self, value);
			}
		}

		/// <summary>
		/// Gets or sets the value of TimeMS.
		/// </summary>
		[Range("TimeMSMin", "CurrentClipLength")]
		public float TimeMS
		{
			// Range names TimeMSMin and CurrentClipLength as the bounds for this value; the setter
			// itself forwards any float unchanged.
			get
			{
				return AnimationBinderComponent_GetTimeMS(Self);
			}
			set
			{
				AnimationBinderComponent_SetTimeMS(Self, value);
			}
		}

		/// <summary>
		/// Gets and sets CurrentClip_private.
		/// </summary>
		protected int CurrentClip_private
		{
			get
			{
				return AnimationBinderComponent_GetCurrentClip_private(Self);
			}
			set
			{
				// The index goes to native code unchecked; CurrentClipName validates before
				// writing here, CurrentClip does not.
				AnimationBinderComponent_SetCurrentClip_private(Self, value);
			}
		}
		
		/// <summary>
		/// Gets ClipCount.
		/// </summary>
		public int ClipCount
		{
			get
			{
				// Queried from native code on every read, including once per iteration of the loop
				// in CurrentClip_Values.
				return AnimationBinderComponent_GetClipCount(Self);
			}
		}
		
		/// <summary>
		/// Gets or sets the value of Time.
		/// </summary>
		public float Time
		{
			get
			{
				return AnimationBinderComponent_GetTime(Self);
			}
			set
			{
				// Written by OnStart when RandomizeTimeOffset is set and reapplied by Initialize
				// after a bind.
				AnimationBinderComponent_SetTime(Self, value);
			}
		}
		
		/// <summary>
		/// Gets TimeMSMin.
		/// </summary>
		public float TimeMSMin
		{
			get
			{
				return AnimationBinderComponent_GetTimeMSMin(Self);
			}
		}

		#endregion
		#region Fast Access by Aspects. Token and Level notation for compatibility with Remix.
		/// <summary>
		/// Shared by all instances; GetFastToken builds it on its first call and never rebuilds it.
		/// </summary>
		static Dictionary<FastTokenKey, int> aspectFastTokens;
		/// <summary>
		/// Writes the member named by a token from GetFastToken; level 0 means this class, and a
		/// higher level is passed to the base class with one subtracted.
		/// </summary>
		void IFastAccess.SetFastValue(int token, int level, object value)
		{
			if (level == 0)
				switch (token)
				{
					// Tokens 1 to 6 write raw fields and skip property setters, so token 4 changes
					// loop without informing native code, while token 16 goes through Loop and
					// updates both.
					case 1:
						isCreated = (System.Boolean)value;
						break;
					case 2:
						filenames = (System.Collections.Generic.List<System.String>)value;
						break;
					case 3:
						currentClip_Values = (System.Collections.Generic.Dictionary<System.String, System.Int32>)value;
						break;
					case 4:
						loop = (System.Boolean)value;
						break;
					case 5:
						useBaseFileName = (System.Boolean)value;
						break;
					case 6:
						animCullerComp = (Ixtarex.Engine.AnimationCullerComponent)value;
						break;
					case 10:
						// Assigning through Filenames can trigger Load once the component is
						// created, unlike token 2, which only replaces the field.
						this.Filenames = (System.Collections.Generic.List<System.String>)value;
						break;
					case 11:
						this.GenerateUniqueID = (System.Boolean)value;
						break;
					case 12:
						this.RandomizeTimeOffset = (System.Boolean)value;
						break;
					case 13:
						this.CurrentClip = (System.Int32)value;
						break;
					case 15:
						this.CurrentClipName = (System.String)value;
						break;
					case 16:
						this.Loop = (System.Boolean)value;
						break;
					case 17:
						this.UseBaseFileName = (System.Boolean)value;
						break;
					case 20:
						this.TimeScale = (System.Single)value;
						break;
					case 21:
						this.Loop_private = (System.Boolean)value;
						break;
					case 22:
						this.TimeMS = (System.Single)value;
						break;
					case 23:
						this.CurrentClip_private = (System.Int32)value;
						break;
					case 25:
						this.Time = (System.Single)value;
						break;
					// These tokens name read-only members (BakedDataPath,
					// AnimationPackageFilename, Filename, CurrentClip_Values, IsDirty,
					// CurrentClipLength, ClipCount, TimeMSMin), so a write is ignored instead of
					// throwing.
					case 7:
					case 8:
					case 9:
					case 14:
					case 18:
					case 19:
					case 24:
					case 26:
						break;
					default:
						// A token outside 1 to 26 at this level throws FastAccessException.
						throw new FastAccessException(token);
				}
			else
				base.SetFastValue(token, level - 1, value);
		}
		/// <summary>
		/// Mirrors SetFastValue but covers all 26 tokens, read-only ones included; tokens 13 to 15
		/// and 19 to 26 read native state through properties and so need a live native object.
		/// </summary>
		object IFastAccess.GetFastValue(int token, int level)
		{
			// The casts to object box value-type members, and the trailing throw makes an unknown
			// level-0 token fail instead of returning null.
			return
				level == 0 ?
				(
					token == 1 ? (object)(isCreated) :
					token == 2 ? (object)(filenames) :
					token == 3 ? (object)(currentClip_Values) :
					token == 4 ? (object)(loop) :
					token == 5 ? (object)(useBaseFileName) :
					token == 6 ? (object)(animCullerComp) :
					token == 7 ? (object)(this.BakedDataPath) :
					token == 8 ? (object)(this.AnimationPackageFilename) :
					token == 9 ? (object)(this.Filename) :
					token == 10 ? (object)(this.Filenames) :
					token == 11 ? (object)(this.GenerateUniqueID) :
					token == 12 ? (object)(this.RandomizeTimeOffset) :
					token == 13 ? (object)(this.CurrentClip) :
					token == 14 ? (object)(this.CurrentClip_Values) :
					token == 15 ? (object)(this.CurrentClipName) :
					token == 16 ? (object)(this.Loop) :
					token == 17 ? (object)(this.UseBaseFileName) :
					token == 18 ? (object)(this.IsDirty) :
					token == 19 ? (object)(this.CurrentClipLength) :
					token == 20 ? (object)(this.TimeScale) :
					token == 21 ? (object)(this.Loop_private) :
					token == 22 ? (object)(this.TimeMS) :
					token == 23 ? (object)(this.CurrentClip_private) :
					token == 24 ? (object)(this.ClipCount) :
					token == 25 ? (object)(this.Time) :
					token == 26 ? (object)(this.TimeMSMin) :
					throw new FastAccessException(token)
				) : 
				base.GetFastValue(token, level - 1);
		}
		/// <summary>
		/// Synchronized on a static method locks on the class's Type, so two threads cannot both
		/// build aspectFastTokens.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		protected new static int GetFastToken(FastTokenKey fastTokenKey, int level)
		{
			// Each key pairs the qualified class name with a member name, so a member of the same
			// name in the base class has a different key.
			if (aspectFastTokens == null)
				aspectFastTokens = new Dictionary<FastTokenKey, int>(26)
				{
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "isCreated"),1},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "filenames"),2},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "currentClip_Values"),3},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "loop"),4},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "useBaseFileName"),5},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "animCullerComp"),6},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "BakedDataPath"),7},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "AnimationPackageFilename"),8},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "Filename"),9},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "Filenames"),10},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "GenerateUniqueID"),11},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "RandomizeTimeOffset"),12},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "CurrentClip"),13},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "CurrentClip_Values"),14},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "CurrentClipName"),15},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "Loop"),16},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "UseBaseFileName"),17},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "IsDirty"),18},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "CurrentClipLength"),19},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "TimeScale"),20},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "Loop_private"),21},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "TimeMS"),22},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "CurrentClip_private"),23},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "ClipCount"),24},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "Time"),25},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AnimationBinderComponent", "TimeMSMin"),26},
				};
			int token;
			// A name not found here is looked up in BaseAnimatorComponent with level + 1; a hit
			// gets its level packed into bits 24 and up. Example: "TimeScale" at level 0 yields
			// 20, and the same lookup arriving at level 1 yields 20 | 1 << 24 = 16777236.
			if (!aspectFastTokens.TryGetValue(fastTokenKey, out token))
				token = BaseAnimatorComponent.GetFastToken(fastTokenKey, level + 1);
			else
				token |= level << 24;
			return token;
		}
		#endregion
	}
}
