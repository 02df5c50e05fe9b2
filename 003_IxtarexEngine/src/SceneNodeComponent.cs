/*
 * Wraps a native scene-node component handle so that a game object's component can be bound to an
 * existing or newly created native scene node. The constructor creates the native object, sets its
 * owner to the game object's native handle, binds a node and then deactivates it. Every later call
 * passes that handle to the native library, and the guarded wrappers throw ObjectDisposedException
 * once the handle is zero. Binding raises SceneNodeBound and then reloads the user data that backs
 * CullMode. A fast-access section maps member names to integer tokens and reads or writes members
 * by token, handing other levels to the base class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Holds one native handle in self. It is zero before ConstructNative runs and after disposal
	/// with autoDestroy set, and the guarded wrappers below test for that zero.
	/// </summary>
	public abstract class SceneNodeComponent : Component, IColladaNodeComponent, IDisposable, INativeReference, Aspects.IFastAccess
	{
        #region NATIVE_FRAMEWORK
        [DllImport ("nativeengine", EntryPoint = "SceneNodeComponent_Destruct", CallingConvention = CallingConvention.Cdecl)]
		extern static void SceneNodeComponent_Destruct (IntPtr self);
		[DllImport ("nativeengine", EntryPoint = "SceneNodeComponent_Construct", CallingConvention = CallingConvention.Cdecl)]
		extern static IntPtr SceneNodeComponent_Construct ();
		[DllImport ("nativeengine", EntryPoint = "SceneNodeComponent_BindToExistingSceneNode_private", CallingConvention = CallingConvention.Cdecl)]
		extern static void SceneNodeComponent_BindToExistingSceneNode_private (IntPtr self, IntPtr sceneNode);
		[DllImport ("nativeengine", EntryPoint = "SceneNodeComponent_BindToNewSceneNode_private", CallingConvention = CallingConvention.Cdecl)]
		extern static void SceneNodeComponent_BindToNewSceneNode_private (IntPtr self, IntPtr gameObject);
		[DllImport ("nativeengine", EntryPoint = "SceneNodeComponent_Activate_private", CallingConvention = CallingConvention.Cdecl)]
		extern static void SceneNodeComponent_Activate_private (IntPtr self);
		[DllImport ("nativeengine", EntryPoint = "SceneNodeComponent_Deactivate_private", CallingConvention = CallingConvention.Cdecl)]
		extern static void SceneNodeComponent_Deactivate_private (IntPtr self);
		[DllImport ("nativeengine", EntryPoint = "SceneNodeComponent_GetSceneNode_private", CallingConvention = CallingConvention.Cdecl)]
		extern static IntPtr SceneNodeComponent_GetSceneNode_private (IntPtr self);
		[DllImport ("nativeengine", EntryPoint = "SceneNodeComponent_GetLocalBoundingBox", CallingConvention = CallingConvention.Cdecl)]
		extern static void SceneNodeComponent_GetLocalBoundingBox (IntPtr self, IntPtr ret);
		[DllImport ("nativeengine", EntryPoint = "SceneNodeComponent_GetWorldBoundingBox_private", CallingConvention = CallingConvention.Cdecl)]
		extern static void SceneNodeComponent_GetWorldBoundingBox_private (IntPtr self, IntPtr ret);
		[DllImport ("nativeengine", EntryPoint = "SceneNodeComponent_SetRenderingLayer", CallingConvention = CallingConvention.Cdecl)]
		extern static void SceneNodeComponent_SetRenderingLayer (IntPtr self, int value);
		[DllImport ("nativeengine", EntryPoint = "SceneNodeComponent_GetRenderingLayer", CallingConvention = CallingConvention.Cdecl)]
		extern static int SceneNodeComponent_GetRenderingLayer (IntPtr self);
		[DllImport ("nativeengine", EntryPoint = "SceneNodeComponent_GetUserData_private", CallingConvention = CallingConvention.Cdecl)]
		extern static IntPtr SceneNodeComponent_GetUserData_private (IntPtr self);
		[DllImport ("nativeengine", EntryPoint = "SceneNodeComponent_SetOwner_private", CallingConvention = CallingConvention.Cdecl)]
		extern static void SceneNodeComponent_SetOwner_private (IntPtr self, IntPtr gameObjectOwner);
         #endregion
        /// <summary>
        /// Replaced on each BindToNode call and read and written through by CullMode.
        /// </summary>
        protected SceneNodeUserData userData;

        public SceneNodeComponent(IntPtr sceneNode)
		{
			// Must run first, because setting the owner and binding both pass self to native code,
			// and the bind wrapper throws while self is still zero.
			ConstructNative ();
			Owner_private = ((INativeReference)this.GameObject).Self;
			BindToNode (sceneNode);

			// Leaves the bound node in the native deactivated state until OnActivate is called.
			// OnDeactivate is virtual, so a derived override runs here before that class's own
			// constructor body.
			OnDeactivate ();
		}

		public override void OnActivate ()
		{
			Activate_private ();
		}

		public override void OnDeactivate ()
		{
			Deactivate_private ();
		}

		/// <summary>
		/// True when the native side currently reports the given pointer as this component's node;
		/// throws ObjectDisposedException after disposal.
		/// </summary>
		internal bool HasSceneNode (IntPtr sceneNode)
		{
			return GetSceneNode_private () == sceneNode;
		}

		public virtual void BindToNode (IntPtr node)
		{
			// A zero pointer means no node was given, so the native side creates a new node for
			// the game object's native handle instead.
			if (node != IntPtr.Zero)
				BindToExistingSceneNode_private (node);
			else
				BindToNewSceneNode_private (((INativeReference)this.GameObject).Self);

			if(SceneNodeBound != null)
			{
				// Handlers get this component as sender and null event args. They run before
				// userData is reloaded below, so UserData still holds its value from before this
				// bind.
				SceneNodeBound(this, null);
			}
			// Rebuilt from the native user-data pointer after every bind, so CullMode works on the
			// data of the node now bound.
			userData = SceneNodeUserData.FromHandle(UserData_private);
			
		}

		/// <summary>
		/// Gets the object that stores the cull mode for this scene node
		/// </summary>
		/// <value>The object that stores cull mode</value>
		public SceneNodeUserData UserData
		{
			get { return userData; }
		}

		/// <summary>
		/// Gets or sets the cull mode
		/// </summary>
		/// <value>The cull mode</value>
		[System.ComponentModel.Browsable(false), TemplateIgnore(true)]
		public SceneNodeCullMode CullMode
		{
			// Both accessors go straight to userData, so they depend on the value BindToNode
			// stored.
			get { return userData.CullMode; }
			set { userData.CullMode = value; }
		}

		/// <summary>
		/// Gets the world bounding box.
		/// </summary>
		/// <value>The world bounding box</value>
		public virtual AxisBox3 WorldBoundingBox
		{
			// Virtual so that derived components can supply their own box; this base version asks
			// the native side for the world box.
			get { return WorldBoundingBox_private; }
		}


		/// <summary>
		/// Queried from native code on each read rather than cached, so it reflects any rebind.
		/// </summary>
		public IntPtr SceneNode {
			get {
				return GetSceneNode_private ();
			}
		}

        public event EventHandler SceneNodeBound;

		#region IDisposableObject implementation
		[TemplateIgnore(true)]
		IntPtr INativeReference.Self { get { return self; } }

		/// <summary>
		/// The native component's handle, as INativeReference gives it.
		/// </summary>
		public IntPtr Self { get { return self; } }
		/// <summary>
		/// Raised only by an explicit Dispose, not by finalization.
		/// </summary>
		protected event Action Disposing;

		[TemplateIgnore(true)]
		private IntPtr self = System.IntPtr.Zero;
		/// <summary>
		/// When false, CloseHandle skips native destruction, so disposal only marks the wrapper
		/// disposed and self stays nonzero.
		/// </summary>
		bool autoDestroy = true;

		/// <summary>
		/// With autoDestroy false the finalizer is suppressed at once, since disposal will never
		/// destroy this handle.
		/// </summary>
		protected void InitSelf (IntPtr _self, bool autoDestroy = true)
		{
			self = _self;
			this.autoDestroy = autoDestroy;
			if (!autoDestroy) {
				GC.SuppressFinalize (this);
			}
		}

		void CloseHandle ()
		{
			// Clearing self after destruction stops a second destruction and makes the guarded
			// wrappers throw ObjectDisposedException instead of passing the old handle.
			if (self != System.IntPtr.Zero && autoDestroy) {
				SceneNodeComponent_Destruct (self);
				self = System.IntPtr.Zero;
			}
		}

		bool disposed;

		/// <summary>
		/// Suppressing the finalizer after disposal means the warning below is written only for
		/// auto-destroy objects that were never disposed.
		/// </summary>
		void IDisposable.Dispose ()
		{
			Dispose2 (true);
			GC.SuppressFinalize (this);
		}

		public void Dispose ()
		{
			(this as IDisposable).Dispose ();
		}

		protected virtual void Dispose2 (bool disposing)
		{
			// The disposed flag makes every Dispose call after the first do nothing.
			if (!disposed) {
				if (disposing) {
					// Dispose managed resources.
					if (Disposing != null)
						Disposing ();
				}

				// Dispose unmanaged resources.
				CloseHandle ();

				disposed = true;
			}
		}

		/// <summary>
		/// Only writes a console warning. It does not call Dispose2, so the Disposing event and
		/// CloseHandle run only through Dispose.
		/// </summary>
		~SceneNodeComponent ()
		{
			Console.WriteLine ("WARNING: Object of type SceneNodeComponent was not disposed");
		}
		#endregion
		/// <summary>
		/// Virtual so that a derived class can create a different native object. It must call
		/// InitSelf with a nonzero handle, or the constructor's bind step throws.
		/// </summary>
		protected virtual void ConstructNative ()
		{
			InitSelf (SceneNodeComponent_Construct (), true);

		}

		/// <summary>
		/// Each guarded wrapper reads self through INativeReference and throws
		/// ObjectDisposedException when it is zero, before crossing into native code.
		/// </summary>
		protected void BindToExistingSceneNode_private (System.IntPtr sceneNode)
		{
			System.IntPtr _self = ((INativeReference)this).Self;
			if (_self == System.IntPtr.Zero)
				throw new ObjectDisposedException ("SceneNodeComponent", "Failed to call SceneNodeComponent_BindToExistingSceneNode_private. SceneNodeComponent is disposed.");
			SceneNodeComponent_BindToExistingSceneNode_private (_self, sceneNode);
		}

		protected void BindToNewSceneNode_private (System.IntPtr gameObject)
		{
			System.IntPtr _self = ((INativeReference)this).Self;
			if (_self == System.IntPtr.Zero)
				throw new ObjectDisposedException ("SceneNodeComponent", "Failed to call SceneNodeComponent_BindToNewSceneNode_private. SceneNodeComponent is disposed.");
			SceneNodeComponent_BindToNewSceneNode_private (_self, gameObject);
		}

		protected void Activate_private ()
		{
			System.IntPtr _self = ((INativeReference)this).Self;
			if (_self == System.IntPtr.Zero)
				throw new ObjectDisposedException ("SceneNodeComponent", "Failed to call SceneNodeComponent_Activate_private. SceneNodeComponent is disposed.");
			SceneNodeComponent_Activate_private (_self);
		}

		protected void Deactivate_private ()
		{
			System.IntPtr _self = ((INativeReference)this).Self;
			if (_self == System.IntPtr.Zero)
				throw new ObjectDisposedException ("SceneNodeComponent", "Failed to call SceneNodeComponent_Deactivate_private. SceneNodeComponent is disposed.");
			SceneNodeComponent_Deactivate_private (_self);
		}

		protected System.IntPtr GetSceneNode_private ()
		{
			System.IntPtr _self = ((INativeReference)this).Self;
			if (_self == System.IntPtr.Zero)
				throw new ObjectDisposedException ("SceneNodeComponent", "Failed to call SceneNodeComponent_GetSceneNode_private. SceneNodeComponent is disposed.");
			return SceneNodeComponent_GetSceneNode_private (_self);
		}

		/// <summary>
		/// Gets the local bounding box.
		/// </summary>
		/// <value>The local bounding box</value>
		/// <description>The ret pointer value that was passed to the DllImport function</description>
		public unsafe AxisBox3 LocalBoundingBox {
			get {
				System.IntPtr _self = ((INativeReference)this).Self;
				if (_self == System.IntPtr.Zero)
					throw new ObjectDisposedException ("SceneNodeComponent", "Failed to call SceneNodeComponent_GetLocalBoundingBox. SceneNodeComponent is disposed.");
				global::Ixtarex.Engine.AxisBox3 _out_ret;
				// The native call writes the box through this stack local's address, and the
				// struct is then returned by value.
				var ret = &_out_ret;
				SceneNodeComponent_GetLocalBoundingBox (_self, (System.IntPtr)ret);
				return _out_ret;
			}
		}

		/// <summary>
		/// Unlike the guarded wrappers, this passes self to native code without a zero check, as
		/// Owner_private and UserData_private also do.
		/// </summary>
		public int RenderingLayer {
			get {
				return SceneNodeComponent_GetRenderingLayer(((INativeReference)this).Self);
			}
			set {
				SceneNodeComponent_SetRenderingLayer(((INativeReference)this).Self, value);
			}
		}

		/// <summary>
		/// Write-only: with no getter, fast-access token 14 can be set but not read.
		/// </summary>
		protected System.IntPtr Owner_private {
			set {
				SceneNodeComponent_SetOwner_private(((INativeReference)this).Self, value);
			}
		}

		protected System.IntPtr UserData_private {
			get {
				return SceneNodeComponent_GetUserData_private(((INativeReference)this).Self);
			}
		}

		protected unsafe AxisBox3 WorldBoundingBox_private {
			get {
				System.IntPtr _self = ((INativeReference)this).Self;
				if (_self == System.IntPtr.Zero)
					throw new ObjectDisposedException ("SceneNodeComponent", "Failed to call SceneNodeComponent_GetWorldBoundingBox_private. SceneNodeComponent is disposed.");
				global::Ixtarex.Engine.AxisBox3 _out_ret;
				var ret = &_out_ret;
				SceneNodeComponent_GetWorldBoundingBox_private (_self, (System.IntPtr)ret);
				return _out_ret;
			}
		}

        #region IFastAccess
        /// <summary>
        /// Built lazily by ResolveFastToken and maps this class's member names to tokens 1 through
        /// 16.
        /// </summary>
        static Dictionary<Aspects.FastTokenKey, int> fastTokens;
        /// <summary>
        /// level counts steps up the class hierarchy. Zero selects this class's members; any other
        /// value goes to the base with one step less.
        /// </summary>
        void Aspects.IFastAccess.SetFastValue(int token, int level, object value)
        {
            if(level != 0)
            {
                base.SetFastValue(token, level - 1, value);
                return;
            }

            switch(token)
            {
                #region CONSTANTS
                // Tokens of read-only members are accepted and ignored, so setting them does
                // nothing and raises no error.
                case 7: break;
                case 9: break;
                case 10: break;
                case 11: break;
                case 12: break;
                case 15: break;
                case 16: break;
 
                #endregion

                case 1: userData = (SceneNodeUserData)value; break;
                case 2: SceneNodeBound = (System.EventHandler)value; break;
                // Writes the handle field directly, bypassing InitSelf, so autoDestroy and
                // finalizer suppression stay as they were.
                case 3: self = (System.IntPtr)value; break;
                case 4: Disposing = (System.Action)value; break;
                case 5: autoDestroy = (System.Boolean)value; break;
                case 6: disposed = (System.Boolean)value; break;
                // Goes through the property, so the value is written into the current userData.
                case 8: CullMode = (Ixtarex.Engine.SceneNodeCullMode)value; break;
                case 13: RenderingLayer = (System.Int32)value; break;
                case 14: Owner_private = (System.IntPtr)value; break;


                // Any unknown token, including 0 and anything above 16, throws
                // FastAccessException.
                default:
                throw new Aspects.FastAccessException(token);
            }
        }
        object Aspects.IFastAccess.GetFastValue(int token, int level)
        {
            if(level != 0)
                return base.GetFastValue(token, level - 1);

            // Token 14 has no case here because Owner_private has no getter, so reading it throws
            // FastAccessException.
            switch(token)
            {
                case 1: return userData;
                case 2: return SceneNodeBound;
                case 3: return self;
                case 4: return Disposing;
                case 5: return autoDestroy;
                case 6: return disposed;
                case 7: return UserData;
                case 8: return CullMode;
                // These property tokens call native code on read and throw ObjectDisposedException
                // after disposal.
                case 9: return WorldBoundingBox;
                case 10: return SceneNode;
                case 11: return ((INativeReference)this).Self;
                case 12: return LocalBoundingBox;
                case 13: return RenderingLayer;
                case 15: return UserData_private;
                case 16: return WorldBoundingBox_private;
                default: throw new Aspects.FastAccessException(token);
            }
        }

        /// <summary>
        /// Synchronized on a static method locks on the type, so two threads cannot build the table
        /// at the same time.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected new static int ResolveFastToken(Aspects.FastTokenKey fastTokenKey, int level)
        {
            if(fastTokens == null)
            {
                fastTokens = new Dictionary<Aspects.FastTokenKey, int>(16)
                {
                    {new Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SceneNodeComponent", "userData"), 1},
                    {new Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SceneNodeComponent", "SceneNodeBound"), 2},
                    {new Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SceneNodeComponent", "self"), 3},
                    {new Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SceneNodeComponent", "Disposing"), 4},
                    {new Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SceneNodeComponent", "autoDestroy"), 5},
                    {new Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SceneNodeComponent", "disposed"), 6},
                    {new Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SceneNodeComponent", "UserData"), 7},
                    {new Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SceneNodeComponent", "CullMode"), 8},
                    {new Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SceneNodeComponent", "WorldBoundingBox"), 9},
                    {new Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SceneNodeComponent", "SceneNode"), 10},
                    {new Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SceneNodeComponent", "Ixtarex.Engine.INativeReference.Self"), 11},
                    {new Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SceneNodeComponent", "LocalBoundingBox"), 12},
                    {new Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SceneNodeComponent", "RenderingLayer"), 13},
                    {new Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SceneNodeComponent", "Owner_private"), 14},
                    {new Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SceneNodeComponent", "UserData_private"), 15},
                    {new Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SceneNodeComponent", "WorldBoundingBox_private"), 16},
                };
            }

            int result;
            if(!fastTokens.TryGetValue(fastTokenKey, out result))
            {
                // Names not declared here are resolved by Component with level raised by one,
                // marking the member as one class further up.
                result = Component.ResolveFastToken(fastTokenKey, level + 1);
                return result;
            }

            // Packs the level into bit 24 and above. For example, "CullMode" gives 8 at level 0,
            // and 8 | (1 << 24) = 16777224 at level 1.
            return result | (level << 24);
        }


        /// <summary>
        /// Performs the same lookup as ResolveFastToken under a second name.
        /// </summary>
        protected new static int GetFastToken(Aspects.FastTokenKey fastTokenKey, int level) => ResolveFastToken(fastTokenKey, level);
        #endregion

        
    }
}
