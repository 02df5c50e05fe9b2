/*
 * Wraps a native mesh object from the "nativeengine" library as a scene-node component, so managed
 * code can reach its geometry, materials, shadow flags and custom mesh parts. Most members take
 * the native handle from INativeReference.Self, pass it through one of the protected wrappers at
 * the end of the class (each throws ObjectDisposedException when the handle is zero), and forward
 * it to a P/Invoke entry point. The bulk-data helpers pin managed arrays with PinnedPointer so
 * native code can fill or read them in place. Materials are cached in a list that is dropped or
 * patched whenever a material changes, and the OnMaterialsChanged event follows. Custom geometry
 * is built through AddPart, which sets up the native mesh once and then hands out MeshPart objects
 * that write data back through their owner. CastShadow is kept in step with the world's
 * ShadowMapComponent across the setter, OnActivate and OnDeactivate, and IFastAccess maps numeric
 * tokens onto fields and properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Ixtarex.Util;
using Ixtarex.Aspects;
using System.Collections;
using Ixtarex.Templates;
using Ixtarex.Logs;
namespace Ixtarex.Engine
{
	/// <summary>
	/// Component that hold a Mesh.\nComponent called Graphics/Geometry/Mesh.\n
	/// </summary>
	[KeepInHeadlessMode(false)]
	[Component("Graphics/Geometry/Mesh",true)]
	public class MeshComponent : SceneNodeComponent, IMaterialProvider,IBounded,IFastAccess
	{
		#region Aspect properties
		/// <summary>
		/// Cache of material wrappers. Null means not built yet: Materials fills it from native on
		/// first read, ClearMaterialCache resets it to null, and OverrideMaterial replaces one
		/// entry in place.
		/// </summary>
		private List<Material> materials;
		/// <summary>
		/// Stays null until the first AddPart and then holds part wrappers in creation order.
		/// GetPart indexes this list by position, while each part keeps the native index it was
		/// given at creation.
		/// </summary>
		private List<MeshComponent.MeshPart> parts;
		/// <summary>
		/// Result of InitCustomMesh_private, recorded on the first AddPart. While it is false,
		/// every AddPart throws.
		/// </summary>
		private bool canPart;
		/// <summary>
		/// Static and shared by every instance. GetFastToken builds it lazily and it maps a
		/// class/member key to this class's token.
		/// </summary>
		private static Dictionary<FastTokenKey, int> fastTokens;
		#endregion

		#region public events

		/// <summary>
		/// Raised by SendMaterialsChanged after SetMaterial (unless suppressed), ClearMaterialCache
		/// (unless suppressed) and a successful OverrideMaterial.
		/// </summary>
		public event EventHandler OnMaterialsChanged;
		#endregion

		#region externs
		/// <summary>
		/// Every import below uses the Cdecl convention against "nativeengine" and passes the
		/// native object pointer as the first argument where one is taken. Booleans are marshalled
		/// as a single byte through UnmanagedType.U1.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint="MeshComponent_Construct")]
		private static extern System.IntPtr MeshComponent_Construct ();
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_BindToNewSceneNodeCube_private (System.IntPtr self,System.IntPtr gameObject);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_BindToNewSceneNodeSphere_private (System.IntPtr self,System.IntPtr gameObject);
		
		/// <summary>
		/// Returns a pointer to an ANSI string, which the DataID property converts into a managed
		/// string.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern System.IntPtr MeshComponent_GetDataID (System.IntPtr self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_SetDepthTestEnable (System.IntPtr self,[MarshalAs(UnmanagedType.U1)] bool value);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return:MarshalAs(UnmanagedType.U1)]
		private static extern bool MeshComponent_GetDepthTestEnable (System.IntPtr self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return:MarshalAs(UnmanagedType.U1)]
		private static extern bool MeshComponent_GetStaticallyBatchable (System.IntPtr self, [MarshalAs(UnmanagedType.U1)] bool batchSkinnedMesh);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return:MarshalAs(UnmanagedType.U1)]
		private static extern bool MeshComponent_GetCastShadow_private (System.IntPtr self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_SetCastShadow_private (System.IntPtr self,[MarshalAs(UnmanagedType.U1)] bool value);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return:MarshalAs(UnmanagedType.U1)]
		private static extern bool MeshComponent_GetReceiveShadow_private (System.IntPtr self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_SetReceiveShadow_private (System.IntPtr self,[MarshalAs(UnmanagedType.U1)] bool value);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int MeshComponent_GetPartCount (System.IntPtr self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int MeshComponent_InitCustomMesh_private (System.IntPtr self);
		
		/// <summary>
		/// Returns the native index of the new part. MeshPart later passes this index to the
		/// vertex, index, primitive-count and material calls.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int MeshComponent_CreateMeshPart_private (System.IntPtr self,PrimitiveType primitive,int vertexCount,int indexCount,GlitchVertexDescriptor vertexDescriptor,System.IntPtr material,[MarshalAs(UnmanagedType.U1)] bool dynamicVertex,[MarshalAs(UnmanagedType.U1)] bool dynamicIndex);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_Clear_private (System.IntPtr self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_SetVertexData_private (System.IntPtr self,int bufferIndex,System.IntPtr data,int dataSize);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_SetIndexData_private (System.IntPtr self,int bufferIndex,System.IntPtr data,int dataSize);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int MeshComponent_GetPrimitiveCount_private (System.IntPtr self,int bufferIndex);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_SetPrimitiveCount_private (System.IntPtr self,int bufferIndex,int value);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int MeshComponent_GetVertexPositionsCount_private (System.IntPtr self);
		
		/// <summary>
		/// The data pointer must reference a buffer large enough for the native copy.
		/// GetAllVertexPositions sizes that buffer with GetVertexPositionsCount_private.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int MeshComponent_GetVertexPositions_private (System.IntPtr self, System.IntPtr data);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int MeshComponent_GetVertexNormals_private (System.IntPtr self, System.IntPtr data);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int MeshComponent_GetVertexColors_private (System.IntPtr self, System.IntPtr data);
		
		/// <summary>
		/// dataSize is an element count taken from the caller's array length, and mask and
		/// attribute come straight from SetAllVertexColors.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_SetVertexColors_private (System.IntPtr self, System.IntPtr data, int dataSize, int mask,glitch.video.E_VERTEX_ATTRIBUTE attribute);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int MeshComponent_GetTrianglesCount_private (System.IntPtr self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int MeshComponent_GetTriangles_private (System.IntPtr self, System.IntPtr data);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int MeshComponent_GetIndices_private (System.IntPtr self, System.IntPtr data);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return:MarshalAs(UnmanagedType.U1)]
		private static extern bool MeshComponent_IsVertexAttributeShared_private (System.IntPtr self,glitch.video.E_VERTEX_ATTRIBUTE attribute1,glitch.video.E_VERTEX_ATTRIBUTE attribute2);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_UnsharedVertexAttribute_private (System.IntPtr self,glitch.video.E_VERTEX_ATTRIBUTE attribute);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int MeshComponent_GetMaterialCount_private (System.IntPtr self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern System.IntPtr MeshComponent_GetMaterial_private (System.IntPtr self,int bufferIndex);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_SetMaterial_private (System.IntPtr self,int bufferIndex,System.IntPtr handle);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_UpdateBoundingBox (System.IntPtr self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_SetTechniqueModifierEnable (System.IntPtr self, string techniqueModifier, [MarshalAs(UnmanagedType.U1)] bool enable);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_SetTexCoordScaleOffset (System.IntPtr self, int partIdx, int unit,Vector4 scaleOffset);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern Vector4 MeshComponent_GetTexCoordScaleOffset (System.IntPtr self, int partIdx, int unit);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int MeshComponent_GetVertexCount (System.IntPtr self, int partIdx);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int MeshComponent_GetTriangleCount (System.IntPtr self, int partIdx);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int MeshComponent_GetIndexCount (System.IntPtr self, int partIdx);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return:MarshalAs(UnmanagedType.U1)]
		private static extern bool MeshComponent_GetSkinned (System.IntPtr self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int MeshComponent_GetBoneCount (System.IntPtr self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_AttachSkeleton (System.IntPtr self, System.IntPtr skeletonRoot);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int MeshComponent_GetBufferCount (System.IntPtr self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern System.IntPtr MeshComponent_GetVertexBufferHandlePtr (System.IntPtr self, int partIdx);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern System.IntPtr MeshComponent_GetIndexBufferHandlePtr (System.IntPtr self, int partIdx);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern uint MeshComponent_GetVertexBufferSize (System.IntPtr self, int partIdx);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern uint MeshComponent_GetVertexBufferStride (System.IntPtr self, int partIdx);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern uint MeshComponent_GetIndexBufferSize (System.IntPtr self, int partIdx);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern uint MeshComponent_GetVertexAttributesMask (System.IntPtr self, int partIdx);
		
		/// <summary>
		/// Takes no instance pointer, so the value it reads and writes does not belong to any
		/// single component.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return:MarshalAs(UnmanagedType.U1)]
		private static extern bool MeshComponent_GetEnableHardwareSkinning ();
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_SetEnableHardwareSkinning ([MarshalAs(UnmanagedType.U1)] bool enable);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_SetTransformSceneNodePulseDirty (System.IntPtr self, [MarshalAs(UnmanagedType.U1)] bool dirty);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return:MarshalAs(UnmanagedType.U1)]
		private static extern bool MeshComponent_GetTransformSceneNodePulseDirty (System.IntPtr self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return:MarshalAs(UnmanagedType.U1)]
		private static extern bool MeshComponent_GetTransformSceneNodeDirty (System.IntPtr self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_SetAutomaticCulling (System.IntPtr self,glitch.scene.E_CULLING_TYPE cullingType);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MeshComponent_SetupHardwareSkinning_private (System.IntPtr self, int meshBufferIdx);
		
		#endregion


		/// <summary>
		/// Number of native buffers. GetAllVertexBufferHandlers walks indices 0 to BufferCount - 1.
		/// </summary>
		public int BufferCount {
			get {
				return MeshComponent_GetBufferCount(((INativeReference)this).Self);
			}
		}
		/// <summary>
		/// Marshal.PtrToStringAnsi copies the native bytes into a new managed string and returns
		/// null for a zero pointer.
		/// </summary>
		public string DataID {
			get {
				return System.Runtime.InteropServices.Marshal.PtrToStringAnsi( MeshComponent_GetDataID(((INativeReference)this).Self));
			}
		}
		public bool Skinned {
			get {
				return MeshComponent_GetSkinned(((INativeReference)this).Self);
			}
		}
		/// <summary>
		/// Hidden from property browsing and from templates, but still reachable through fast token
		/// 0x0D.
		/// </summary>
		[Browsable(false)]
		[TemplateIgnore(true)]
		public bool DepthTestEnable {
			get {
				return MeshComponent_GetDepthTestEnable(((INativeReference)this).Self);
			}
			set {
				MeshComponent_SetDepthTestEnable(((INativeReference)this).Self,value);
			}
		}
		/// <summary>
		/// Static switch. Its effect shows up through SetupHardwareSkinning_private, which
		/// OnActivate, SetMaterial and OverrideMaterial call per part.
		/// </summary>
		public static bool EnableHardwareSkinning {
			get {
				return MeshComponent_GetEnableHardwareSkinning();
			}
			set {
				MeshComponent_SetEnableHardwareSkinning(value);
			}
		}

		/// <summary>
		/// Delegates with IntPtr.Zero as the scene node.
		/// </summary>
		public MeshComponent ():this(IntPtr.Zero)
		{
		}
		
		/// <summary>
		/// True until the first AddPart runs its one-time setup. Fast token 0x04 can also read or
		/// write it.
		/// </summary>
		private bool firstPart = true;
		
		/// <summary>
		/// The defaults go through the property setters, not the raw native calls. CastShadow =
		/// false does nothing when native already reports false, while ReceiveShadow = true always
		/// writes native and may also set the "ShadowMap" technique modifier.
		/// </summary>
		public MeshComponent (System.IntPtr sceneNode):base(sceneNode)
		{
			CastShadow = false;
			ReceiveShadow = true;
		}

		/// <summary>
		/// The getter reads native every time. The setter acts only on a real change: it updates
		/// caster registration only while the component is Active and the world has a
		/// ShadowMapComponent, and then stores the flag in native. A component that is inactive at
		/// that moment is registered later by OnActivate, based on the stored flag.
		/// </summary>
		public bool CastShadow {
			get {
				return GetCastShadow_private ();
			}
			set {
				// Comparing first keeps registration balanced. Setting true twice in a row would
				// otherwise call RegisterCaster twice, and setting false on a non-caster would
				// call UnregisterCaster for nothing.
				if (CastShadow != value) {
					if (this.World.ShadowMapComponent != null && this.Active) {
						if (value == true) {
							this.World.ShadowMapComponent.RegisterCaster (this);
						} else {
							this.World.ShadowMapComponent.UnregisterCaster (this);
						}
					}

					// The native flag is written whether or not registration happened, because
					// OnActivate and OnDeactivate read it back to decide what to do.
					SetCastShadow_private (value);
				}
			}
		}

		/// <summary>
		/// There is no change check here. Every set recomputes the "ShadowMap" technique modifier
		/// as ShadowMapComponent.Active &amp;&amp; value. For example, an inactive shadow map with
		/// value true turns the modifier off, while an active one with value true turns it on.
		/// </summary>
		public bool ReceiveShadow {
			get {
				return GetReceiveShadow_private ();
			}
			set {
				// Without a ShadowMapComponent only the native flag changes. OnActivate recomputes
				// the modifier when the component next activates.
				if (this.World.ShadowMapComponent != null) {
					SetTechniqueModifierEnable ("ShadowMap", this.World.ShadowMapComponent.Active && value);
				}

				SetReceiveShadow_private (value);
			}
		}

	    /// <summary>
	    /// Allocates one Vector3 per native vertex position, pins the array and lets native code
	    /// fill it. A count of zero yields an empty array.
	    /// </summary>
	    public Vector3[] GetAllVertexPositions() {
	        Vector3[] res = new Vector3[GetVertexPositionsCount_private()];
	        
	        // Pinning stops the garbage collector from moving the array while native code writes
	        // into it. Disposing the PinnedPointer at the end of the using block releases the pin.
	        using (var pin = new PinnedPointer(res)) {
	            GetVertexPositions_private((IntPtr)pin);
	        }
	        
	        return res;
	    }

	    /// <summary>
	    /// Sized by the vertex position count, giving one Color32 per vertex.
	    /// </summary>
	    public Color32[] GetAllVertexColors() {
	        Color32[] res = new Color32[GetVertexPositionsCount_private()];
	        
	        using (var pin = new PinnedPointer(res)) {
	            GetVertexColors_private((IntPtr)pin);
	        }
	        
	        return res;
	    }

	    /// <summary>
	    /// The length comes from GetTrianglesCount_private and native fills the array through
	    /// GetIndices_private. GetAllTriangles reads back exactly that many entries.
	    /// </summary>
	    public int[] GetAllTriangleIndices() {
	        int[] res = new int[GetTrianglesCount_private()];
	        
	        using (var pin = new PinnedPointer(res)) {
	            GetIndices_private((IntPtr)pin);
	        }
	        
	        return res;
	    }

	    /// <summary>
	    /// One normal per vertex position, filled by native into the pinned array.
	    /// </summary>
	    public Vector3[] GetAllVertexNormals() {
	        Vector3[] res = new Vector3[GetVertexPositionsCount_private()];
	        
	        using (var pin = new PinnedPointer(res)) {
	            GetVertexNormals_private((IntPtr)pin);
	        }
	        
	        return res;
	    }

	    /// <summary>
	    /// Pins the caller's colors and sends their pointer, their element count, the mask (default
	    /// 0x0f) and the target attribute to native. The cast through byte passes the managed
	    /// enum's numeric value unchanged into the native enum type.
	    /// </summary>
	    public void SetAllVertexColors(Color32[] colors, int mask = 0x0f, VertexAttributes attribute = VertexAttributes.Color0) {
	        int size = GetVertexPositionsCount_private();
	        
	        using (var pinc = new PinnedPointer(colors)) {
	            SetVertexColors_private((IntPtr)pinc, colors.Length, mask, (glitch.video.E_VERTEX_ATTRIBUTE)(byte)attribute);
	         }
	    }
	    
		/// <summary>
		/// Expands indexed geometry into one position per index entry using res[i] =
		/// positions[indices[i]]. For example, positions {A,B,C,D} with indices {0,1,2,2,1,3} give
		/// {A,B,C,C,B,D}. The count is read again from GetTrianglesCount_private, the same call
		/// that sized the index array.
		/// </summary>
		public Vector3[] GetAllTriangles() {
			Vector3[] positions = GetAllVertexPositions();
			int[] indices = GetAllTriangleIndices();
			
			int size = GetTrianglesCount_private();
			Vector3[] res = new Vector3[size];
			for (int i = 0; i < size; ++i) {
				res[i] = positions[indices[i]];
			}
			
			return res;
		}
		
		/// <summary>
		/// Performs the same expansion on caller-supplied arrays, so the result length equals
		/// indices.Length. An empty index array gives an empty result, and an index outside
		/// positions throws IndexOutOfRangeException.
		/// </summary>
		public static Vector3[] TriangulateIndexedVertices(Vector3[] positions, int[] indices)
		{
			int size = indices.Length;
			Vector3[] res = new Vector3[size];
			for (int i = 0; i < size; ++i) {
				res[i] = positions[indices[i]];
			}
			
			return res;
		}

        /// <summary>
        /// The byte cast carries the managed enum value over to the native enum type without
        /// translation.
        /// </summary>
        public void UnsharedVertexAttribute(VertexAttributes vertexAttributes)
        {
            UnsharedVertexAttribute_private((glitch.video.E_VERTEX_ATTRIBUTE)(byte)vertexAttributes);
        }

        /// <summary>
        /// Both attributes are converted the same way, and the answer comes from native.
        /// </summary>
        public bool IsVertexAttributeShared(VertexAttributes vertexAttributes1, VertexAttributes vertexAttributes2)
        {
            return IsVertexAttributeShared_private((glitch.video.E_VERTEX_ATTRIBUTE)(byte)vertexAttributes1, (glitch.video.E_VERTEX_ATTRIBUTE)(byte)vertexAttributes2);
        }

		/// <summary>
		/// Lazy iterator. It reads the material count once, when enumeration starts, and wraps each
		/// native handle with Material.FromHandle(handle, false) as it is reached. Native calls
		/// therefore happen during enumeration, not when this method is called.
		/// </summary>
		IEnumerable<Material> GetMaterials ()
		{
			int materialCount = GetMaterialCount_private ();
			for (int i = 0; i < materialCount; ++i) {
				System.IntPtr intPtrMaterial = GetMaterial_private (i);
				yield return Material.FromHandle (intPtrMaterial, false);
			}
		}

		/// <summary>
		/// ToList runs the iterator once and stores the result. Later reads return that same list
		/// until ClearMaterialCache or SetMaterial drops it, so native material changes made any
		/// other way are not seen until then.
		/// </summary>
		public IEnumerable<Material> Materials {
			get {
				if (materials == null) {
					materials = GetMaterials ().ToList ();
				}

				return materials;
			}
		}

		/// <summary>
		/// Setting the cache to null makes the next Materials read rebuild it from native. The
		/// event is raised only when asked for.
		/// </summary>
		public void ClearMaterialCache (bool sendMaterialChangedEvent = true)
		{
			materials = null;
			if (sendMaterialChangedEvent) {
				SendMaterialsChanged ();
			}
		}
			
		/// <summary>
		/// Raised only when there are subscribers, and it always uses EventArgs.Empty.
		/// </summary>
		protected void SendMaterialsChanged ()
		{
			if (OnMaterialsChanged != null) {
				OnMaterialsChanged (this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Binds the material in native first, then sets up hardware skinning for that buffer if
		/// the component is Active (OnActivate covers the inactive case). The cache is cleared
		/// last, so the next Materials read sees the new material.
		/// </summary>
		public void SetMaterial (int bufferIndex, IntPtr handle, bool sendMaterialChangedEvent = true)
		{
			SetMaterial_private (bufferIndex, handle);
			if (Active) {
				SetupHardwareSkinning_private (bufferIndex);
			}
			ClearMaterialCache (sendMaterialChangedEvent);
		}

		/// <summary>
		/// Walks Materials with a running index and acts on the first material whose Name matches.
		/// It optionally copies the old material's parameters into the new one, binds it at that
		/// index, patches the cached entry in place instead of dropping the whole cache, raises the
		/// event and stops. If nothing matches, nothing changes and no event fires.
		/// </summary>
		public void OverrideMaterial (string name, Material material, bool keepOriginalParameters)
		{
			int index = 0;
			// Enumerating Materials builds the cache if needed, and the running index is the
			// position in that list, which is the buffer index handed to native.
			foreach (var mat in Materials) {
				if (mat.Name == name) {
					if (keepOriginalParameters) {
						// CopyFrom runs before the handle is bound, so native receives the
						// material with the copied parameters already in place.
						material.CopyFrom (mat);
					}
					SetMaterial_private (index, material.Handle);
					if (Active) {
						SetupHardwareSkinning_private (index);
					}
					if (materials != null) {
						// The replacement entry is a fresh wrapper over the new handle, built the
						// same way GetMaterials builds its entries.
						materials [index] = Material.FromHandle (material.Handle, false);
					}
					SendMaterialsChanged ();
					// Returning here ends the loop right after the cached list is modified.
					return;
				}
				index++;
			}
		}

        /// <summary>
        /// Combines the triangle count with the world bounding box corners through
        /// HashSum.FromObjects and truncates the result to int. Because the box is in world space,
        /// moving the node changes the hash, and two meshes with the same count and box hash alike.
        /// </summary>
        public int GetGeometryHash()
        {
            var box = base.WorldBoundingBox;
            return (int)HashSum.FromObjects(GetTrianglesCount_private(), box.MinEdge, box.MaxEdge);
        }
		
		/// <summary>
		/// The first call creates the parts list and asks native to prepare a custom mesh,
		/// recording the outcome in canPart. The vertex layout comes from T through
		/// VertexDescriptor.FromType, a null material becomes a zero handle, and the two option
		/// bits become the dynamic flags. If native refused the setup, this method throws.
		/// </summary>
		public IMeshPart<T> AddPart<T> (PrimitiveType primitiveType, int vertexCount, int indexCount = 0, Material material = null, MeshOptions options = MeshOptions.None) where T : struct
		{
			// firstPart is cleared even when InitCustomMesh_private returns 0, so a refusal
			// sticks. Later calls skip the setup and throw, unless firstPart is reset through fast
			// token 0x04.
			if (firstPart) {
				parts = new List<MeshComponent.MeshPart> ();
				canPart = InitCustomMesh_private () != 0;

				firstPart = false;
			}
			
			if (canPart) {
				// For example, options = DynamicVertex | DynamicIndex sends true, true, while
				// MeshOptions.None sends false, false.
				var index = CreateMeshPart_private (primitiveType, vertexCount, indexCount, 
				                                    VertexDescriptor.FromType(typeof(T)).GlitchDescriptor,
				                                    material == null ? IntPtr.Zero : material.Handle,
				                                    (options & MeshOptions.DynamicVertex) != 0,
				                                    (options & MeshOptions.DynamicIndex) != 0);
				// The part keeps the native index returned just above, not its position in the
				// parts list.
				var part = new MeshPart<T>(this, index, primitiveType);
				parts.Add (part);

				return part;
			}

			// Only reached when InitCustomMesh_private returned 0.
			throw new Exception ("Incompatible scene node type for part creation.");
		}

		/// <summary>
		/// Indexes the parts list by position. Before any AddPart the list is null, so this throws
		/// NullReferenceException, and an index out of range throws ArgumentOutOfRangeException.
		/// </summary>
		public IMeshPart GetPart (int index)
		{
			return this.parts [index];
		}
		
		/// <summary>
		/// The cast throws InvalidCastException when the part was created with a different vertex
		/// type than T.
		/// </summary>
		public IMeshPart<T> GetPart<T>(int index) where T : struct
		{
			return (IMeshPart<T>)this.parts[index];
		}
		
		/// <summary>
		/// Clears the native mesh first and then the managed wrappers. firstPart stays false, so
		/// the next AddPart reuses the stored canPart and does not call InitCustomMesh_private
		/// again.
		/// </summary>
		public void ClearParts ()
		{
			Clear_private ();
			if (parts != null) {
				parts.Clear ();
			}
		}

		/// <summary>
		/// Lazy sequence. BufferCount is read once when enumeration starts, and each handle is
		/// fetched as it is reached.
		/// </summary>
		public IEnumerable<IntPtr> GetAllVertexBufferHandlers ()
		{
			int size = this.BufferCount;
			for (int i = 0; i < size; ++i) {
				yield return GetVertexBufferHandlePtr (i);
			}
		}

		/// <summary>
		/// The base runs first. Then, if the world has a shadow map, a casting mesh registers
		/// itself (the CastShadow setter skips registration while inactive) and the "ShadowMap"
		/// modifier is recomputed. Hardware skinning is then set up for every native part, but only
		/// once the component is Created.
		/// </summary>
		public override void OnActivate ()
		{
			base.OnActivate ();
			if (this.World.ShadowMapComponent != null) {
				if (CastShadow == true) {
					this.World.ShadowMapComponent.RegisterCaster (this);
				}
				
				SetTechniqueModifierEnable ("ShadowMap", this.World.ShadowMapComponent.Active && this.ReceiveShadow);
			}

			if (Created) {
				// GetPartCount is called again on every loop test, one native call per iteration.
				for (int i = 0; i < GetPartCount(); ++i) {
					SetupHardwareSkinning_private (i);
				}
			}
		}
		
		/// <summary>
		/// Mirrors OnActivate by unregistering only when the mesh casts shadows and a shadow map
		/// exists. The native CastShadow flag is kept, so the next OnActivate registers the mesh
		/// again.
		/// </summary>
		public override void OnDeactivate ()
		{
			base.OnDeactivate ();
			
			if (CastShadow && this.World.ShadowMapComponent != null) {
				this.World.ShadowMapComponent.UnregisterCaster (this);
			}
		}
		
		/// <summary>
		/// Returns the parts list itself through interface covariance, so callers see parts added
		/// later. Before the first AddPart the list is null and an empty sequence is returned
		/// instead.
		/// </summary>
		public IEnumerable<IMeshPart> Parts {
			get {
				var items = parts as IEnumerable<IMeshPart>;
				return items ?? Enumerable.Empty<IMeshPart> ();
			}
		}
		
		/// <summary>
		/// Creates the native mesh component and hands its pointer to InitSelf.
		/// </summary>
		protected override void ConstructNative ()
		{
			InitSelf (MeshComponent_Construct (), true);
		}
		
		void IFastAccess.SetFastValue(int token, int level, object value) {
			// A non-zero level means the token belongs to an ancestor class. It is passed to the
			// base with one level removed, matching how GetFastToken adds one level per step up
			// the hierarchy.
			if (level != 0) {
				base.SetBaseFastValue (token, level - 1, value);
				return;
			}
			
			switch (token) {
				// Tokens 0x08 to 0x0C name values that only have getters (Materials, Parts,
				// BufferCount, DataID, Skinned), so writes to them are accepted and ignored.
				case 0x000008:
					break;
				case 0x000009:
					break;
				case 0x00000A:
					break;
				case 0x00000B:
					break;
				case 0x00000C:
					break;
				// Tokens 0x01 to 0x05 write the raw fields directly, bypassing any property logic.
				// A value of the wrong type throws InvalidCastException.
				case 0x000001:
					this.materials = (System.Collections.Generic.List<Material>) value;
					break;
				case 0x000002:
					this.OnMaterialsChanged = (System.EventHandler) value;
					break;
				case 0x000003:
					this.parts = (System.Collections.Generic.List<MeshComponent.MeshPart>) value;
					break;
				case 0x000004:
					this.firstPart = (System.Boolean) value;
					break;
				case 0x000005:
					this.canPart = (System.Boolean) value;
					break;
				// Tokens 0x06, 0x07 and 0x0D go through the property setters, so shadow
				// registration, the technique modifier and the native writes all happen as they
				// would for a normal assignment.
				case 0x000006:
					this.CastShadow = (System.Boolean) value;
					break;
				case 0x000007:
					this.ReceiveShadow = (System.Boolean) value;
					break;
				case 0x00000D:
					this.DepthTestEnable = (System.Boolean) value;
					break;
				default:
					throw new FastAccessException(token);
			}
		}
		
		/// <summary>
		/// Level handling matches SetFastValue. Tokens 0x01 to 0x05 return raw fields, where
		/// materials or parts may still be null. Tokens 0x06 to 0x0D go through the properties:
		/// Materials builds the cache, Parts never returns null, and the rest query native.
		/// </summary>
		object IFastAccess.GetFastValue(int token, int level) {
			if (level != 0) {
				return base.GetBaseFastValue (token, level - 1);
			}
			
			switch (token) {
				case 0x000001:
					return materials;
				case 0x000002:
					return OnMaterialsChanged;
				case 0x000003:
					return parts;
				case 0x000004:
					return firstPart;
				case 0x000005:
					return canPart;
				case 0x000006:
					return this.CastShadow;
				case 0x000007:
					return this.ReceiveShadow;
				case 0x000008:
					return Materials;
				case 0x000009:
					return this.Parts;
				case 0x00000A:
					return this.BufferCount;
				case 0x00000B:
					return this.DataID;
				case 0x00000C:
					return this.Skinned;
				case 0x00000D:
					return this.DepthTestEnable;
				default:
					throw new FastAccessException(token);
			}
		}
		
		/// <summary>
		/// Synchronized on a static method locks on the type, so concurrent first calls build the
		/// dictionary only once. Each key pairs the assembly-qualified class name with a member
		/// name. The dictionary is seeded with room for its 13 entries.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		protected static int GetFastToken(FastTokenKey fastTokenKey, int level) {
			if (fastTokens == null) {
				fastTokens = new Dictionary<FastTokenKey, int>(13) {
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MeshComponent", "materials"), 0x000001 },
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MeshComponent", "OnMaterialsChanged"), 0x000002 },
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MeshComponent", "parts"), 0x000003 },
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MeshComponent", "firstPart"), 0x000004 },
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MeshComponent", "canPart"), 0x000005 },
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MeshComponent", "CastShadow"), 0x000006 },
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MeshComponent", "ReceiveShadow"), 0x000007 },
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MeshComponent", "Materials"), 0x000008 },
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MeshComponent", "Parts"), 0x000009 },
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MeshComponent", "BufferCount"), 0x00000A },
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MeshComponent", "DataID"), 0x00000B },
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MeshComponent", "Skinned"), 0x00000C },
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MeshComponent", "DepthTestEnable"), 0x00000D }				};
			}
			
			int token;
			// Unknown names are handed to SceneNodeComponent with level + 1, so a base-class
			// member gets a token marked with a higher level.
			if (!fastTokens.TryGetValue(fastTokenKey, out token)) {
				token = SceneNodeComponent.GetFastToken(fastTokenKey, level + 1);
			} else {
				// The level goes into the top byte. For example, "parts" found at level 2 gives
				// 0x000003 | (2 << 24) = 0x02000003.
				token |= level << 24;
			}
			return token;
		}
		/// <summary>
		/// Non-generic part wrapper that holds its owner, the native part index, the primitive type
		/// and the expected vertex element type. Every data call goes through the owner's protected
		/// wrappers, so using a part after the owner's handle becomes zero throws
		/// ObjectDisposedException.
		/// </summary>
		private class MeshPart : IMeshPart
		{
			private MeshComponent meshComponent;
			private int partIndex;
			private Material material;
			
			/// <summary>
			/// type is the vertex element type that SetVertices checks incoming arrays against.
			/// </summary>
			public MeshPart(Type type, MeshComponent meshComponent, int partIndex, PrimitiveType primitiveType)
			{
				this.meshComponent = meshComponent;
				this.partIndex = partIndex;
				this.PrimitiveType = primitiveType;
				this.VertexType = type;
			}
			
			/// <summary>
			/// The array's element type must equal VertexType exactly, otherwise this throws. The
			/// byte size is the length times Marshal.SizeOf of the first element. For example, 100
			/// vertices of a 32-byte struct send 3200 bytes.
			/// </summary>
			public void SetVertices(Array vertices)
			{
				if (vertices.GetType().GetElementType() != VertexType) {
					throw new Exception("Incompatible vertex type in SubMesh.SetVertex().");
				}
				
				// An empty array returns before any native call, leaving existing vertex data in
				// place. Returning here also avoids GetValue(0), which would throw on an empty
				// array.
				if (vertices.Length == 0) {
					return;
				}
				
				using (var pin = new PinnedPointer(vertices)) {
					meshComponent.SetVertexData_private(partIndex, (IntPtr)pin, vertices.Length * Marshal.SizeOf(vertices.GetValue(0)));
				}
			}
			
			/// <summary>
			/// Narrows each index with a checked cast, so any value below 0 or above 65535 throws
			/// OverflowException before anything reaches native. It then reuses the ushort
			/// overload.
			/// </summary>
			public void SetIndices(int[] indices)
			{
				ushort[] res = new ushort[indices.Length];
				for (int i = 0; i < indices.Length; ++i) {
					res[i] = checked((ushort)indices[i]);
				}
				SetIndices(res);
			}
			/// <summary>
			/// The size sent is two bytes per index. For example, 36 indices send 72 bytes, and an
			/// empty array sends a size of 0.
			/// </summary>
			public void SetIndices(ushort[] indices)
			{
				using (var pin = new PinnedPointer(indices)) {
					meshComponent.SetIndexData_private(partIndex, (IntPtr)pin, indices.Length * 2);
				}
			}
			
			public Type VertexType { get; private set; }
			public PrimitiveType PrimitiveType { get; private set; }
			
			/// <summary>
			/// Not cached: every get and set goes to native for this part's index.
			/// </summary>
			public int PrimitiveCount {
				get {
					return meshComponent.GetPrimitiveCount_private(partIndex);
				}
				set {
					meshComponent.SetPrimitiveCount_private(partIndex, value);
				}
			}
			
			/// <summary>
			/// The getter wraps the native handle once and caches the wrapper. The setter goes
			/// through the owner's SetMaterial, so hardware skinning, the owner's material cache
			/// and the event all follow.
			/// </summary>
			public Material Material {
				get {
					if (material == null) {
						IntPtr matIntPtr = meshComponent.GetMaterial_private(partIndex);
						material = Engine.Material.FromHandle(matIntPtr, false);
					}
					return material;
				}
				set {
					// A null material clears the part's material (a zero handle).
					var current = Material;
					// A change is detected by reference, or by handle when both wrappers are
					// non-null. Two different wrappers over the same handle cause no native call
					// and no event. Reading Material here may itself fetch the current handle from
					// native first.
					if (current != value && (current == null || value == null || current.Handle != value.Handle)) {
						material = value;
						meshComponent.SetMaterial(partIndex, material == null ? IntPtr.Zero : material.Handle);
					}
				}
			}
		}
		
		/// <summary>
		/// Typed part returned by AddPart&lt;T&gt;. Its SetVertices(T[]) forwards to the base,
		/// whose element-type check always passes for a T[] because VertexType is typeof(T).
		/// </summary>
		private class MeshPart<T> : MeshPart, IMeshPart<T>
			where T : struct
		{
			public MeshPart(MeshComponent meshComponent, int partIndex, PrimitiveType primitiveType)
				: base(typeof(T), meshComponent, partIndex, primitiveType)
			{
			}
			
			public void SetVertices(T[] vertices)
			{
				base.SetVertices(vertices);
			}
		}

        /// <summary>
        /// This wrapper and those below read Self, throw ObjectDisposedException naming the native
        /// function when it is zero, and otherwise forward the call with the handle.
        /// </summary>
        public void UpdateBoundingBox() {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_UpdateBoundingBox" + ". MeshComponent is disposed.");
			}
            MeshComponent_UpdateBoundingBox(self);
		}
        /// <summary>
        /// ReceiveShadow and OnActivate call this with "ShadowMap".
        /// </summary>
        public void SetTechniqueModifierEnable(String techniqueModifier, [MarshalAs(UnmanagedType.U1)] bool enable) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_SetTechniqueModifierEnable" + ". MeshComponent is disposed.");
			}
            MeshComponent_SetTechniqueModifierEnable(self, techniqueModifier, enable);
		}
        /// <summary>
        /// partIdx and unit go to native unchecked on the managed side.
        /// </summary>
        public void SetTexCoordScaleOffset(int partIdx, int unit, Vector4 scaleOffset) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_SetTexCoordScaleOffset" + ". MeshComponent is disposed.");
			}
            MeshComponent_SetTexCoordScaleOffset(self, partIdx, unit, scaleOffset);
		}
        public Vector4 GetTexCoordScaleOffset(int partIdx, int unit) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetTexCoordScaleOffset" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetTexCoordScaleOffset(self, partIdx, unit);
		}
        public int GetVertexCount(int partIdx) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetVertexCount" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetVertexCount(self, partIdx);
		}
        public int GetTriangleCount(int partIdx) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetTriangleCount" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetTriangleCount(self, partIdx);
		}
        public int GetIndexCount(int partIdx) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetIndexCount" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetIndexCount(self, partIdx);
		}
        public int GetBoneCount() {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetBoneCount" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetBoneCount(self);
		}
        public void AttachSkeleton(System.IntPtr skeletonRoot) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_AttachSkeleton" + ". MeshComponent is disposed.");
			}
            MeshComponent_AttachSkeleton(self, skeletonRoot);
		}
        /// <summary>
        /// GetAllVertexBufferHandlers calls this with each index from 0 to BufferCount - 1.
        /// </summary>
        public System.IntPtr GetVertexBufferHandlePtr(int partIdx) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetVertexBufferHandlePtr" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetVertexBufferHandlePtr(self, partIdx);
		}
        public System.IntPtr GetIndexBufferHandlePtr(int partIdx) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetIndexBufferHandlePtr" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetIndexBufferHandlePtr(self, partIdx);
		}
        public UInt32 GetVertexBufferSize(int partIdx) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetVertexBufferSize" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetVertexBufferSize(self, partIdx);
		}
        public UInt32 GetVertexBufferStride(int partIdx) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetVertexBufferStride" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetVertexBufferStride(self, partIdx);
		}
        public UInt32 GetIndexBufferSize(int partIdx) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetIndexBufferSize" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetIndexBufferSize(self, partIdx);
		}
        public UInt32 GetVertexAttributesMask(int partIdx) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetVertexAttributesMask" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetVertexAttributesMask(self, partIdx);
		}
        public void SetTransformSceneNodePulseDirty([MarshalAs(UnmanagedType.U1)] bool dirty) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_SetTransformSceneNodePulseDirty" + ". MeshComponent is disposed.");
			}
            MeshComponent_SetTransformSceneNodePulseDirty(self, dirty);
		}
        public bool GetTransformSceneNodePulseDirty() {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetTransformSceneNodePulseDirty" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetTransformSceneNodePulseDirty(self);
		}
        public bool GetTransformSceneNodeDirty() {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetTransformSceneNodeDirty" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetTransformSceneNodeDirty(self);
		}
        public void SetAutomaticCulling(glitch.scene.E_CULLING_TYPE cullingType) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_SetAutomaticCulling" + ". MeshComponent is disposed.");
			}
            MeshComponent_SetAutomaticCulling(self, cullingType);
		}

        protected void BindToNewSceneNodeCube_private (System.IntPtr gameObject) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_BindToNewSceneNodeCube_private" + ". MeshComponent is disposed.");
			}
            MeshComponent_BindToNewSceneNodeCube_private(self, gameObject);
		}
        protected void BindToNewSceneNodeSphere_private (System.IntPtr gameObject) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_BindToNewSceneNodeSphere_private" + ". MeshComponent is disposed.");
			}
            MeshComponent_BindToNewSceneNodeSphere_private(self, gameObject);
		}
        public Boolean GetStaticallyBatchable([MarshalAs(UnmanagedType.U1)] bool batchSkinnedMesh) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetStaticallyBatchable" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetStaticallyBatchable(self, batchSkinnedMesh);
		}
        /// <summary>
        /// The CastShadow getter uses this, and so does the setter's change comparison, which means
        /// every CastShadow set starts with a native read.
        /// </summary>
        protected bool GetCastShadow_private () {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetCastShadow_private" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetCastShadow_private(self);
		}
        protected void SetCastShadow_private ([MarshalAs(UnmanagedType.U1)] bool value) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_SetCastShadow_private" + ". MeshComponent is disposed.");
			}
            MeshComponent_SetCastShadow_private(self, value);
		}
        /// <summary>
        /// Read by OnActivate when it recomputes the "ShadowMap" modifier.
        /// </summary>
        protected bool GetReceiveShadow_private () {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetReceiveShadow_private" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetReceiveShadow_private(self);
		}
        protected void SetReceiveShadow_private ([MarshalAs(UnmanagedType.U1)] bool value) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_SetReceiveShadow_private" + ". MeshComponent is disposed.");
			}
            MeshComponent_SetReceiveShadow_private(self, value);
		}
        /// <summary>
        /// Native part count that OnActivate loops over when setting up hardware skinning.
        /// </summary>
        public Int32 GetPartCount() {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetPartCount" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetPartCount(self);
		}
        /// <summary>
        /// AddPart treats any non-zero result as permission to create parts.
        /// </summary>
        protected Int32 InitCustomMesh_private () {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_InitCustomMesh_private" + ". MeshComponent is disposed.");
			}
            return MeshComponent_InitCustomMesh_private(self);
		}
        /// <summary>
        /// The returned native index becomes the MeshPart's partIndex.
        /// </summary>
        protected Int32 CreateMeshPart_private (Ixtarex.Engine.PrimitiveType primitive, Int32 vertexCount, Int32 indexCount, GlitchVertexDescriptor vertexDescriptor, System.IntPtr material, [MarshalAs(UnmanagedType.U1)] bool dynamicVertex, [MarshalAs(UnmanagedType.U1)] bool dynamicIndex) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_CreateMeshPart_private" + ". MeshComponent is disposed.");
			}
            return MeshComponent_CreateMeshPart_private(self, primitive, vertexCount, indexCount, vertexDescriptor, material, dynamicVertex, dynamicIndex);
		}
        /// <summary>
        /// ClearParts calls this before emptying the managed list.
        /// </summary>
        protected void Clear_private () {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_Clear_private" + ". MeshComponent is disposed.");
			}
            MeshComponent_Clear_private(self);
		}
        /// <summary>
        /// dataSize is in bytes, as computed by MeshPart.SetVertices.
        /// </summary>
        protected void SetVertexData_private (Int32 bufferIndex, System.IntPtr data, Int32 dataSize) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_SetVertexData_private" + ". MeshComponent is disposed.");
			}
            MeshComponent_SetVertexData_private(self, bufferIndex, data, dataSize);
		}
        /// <summary>
        /// dataSize is in bytes, two per ushort index, as computed by MeshPart.SetIndices.
        /// </summary>
        protected void SetIndexData_private (Int32 bufferIndex, System.IntPtr data, Int32 dataSize) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_SetIndexData_private" + ". MeshComponent is disposed.");
			}
            MeshComponent_SetIndexData_private(self, bufferIndex, data, dataSize);
		}
        /// <summary>
        /// Backs MeshPart.PrimitiveCount for the given part index.
        /// </summary>
        protected Int32 GetPrimitiveCount_private (Int32 bufferIndex) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetPrimitiveCount_private" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetPrimitiveCount_private(self, bufferIndex);
		}
        protected void SetPrimitiveCount_private (Int32 bufferIndex, Int32 value) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_SetPrimitiveCount_private" + ". MeshComponent is disposed.");
			}
            MeshComponent_SetPrimitiveCount_private(self, bufferIndex, value);
		}
        /// <summary>
        /// Sizes the position, color and normal arrays, one element per vertex.
        /// </summary>
        protected Int32 GetVertexPositionsCount_private () {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetVertexPositionsCount_private" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetVertexPositionsCount_private(self);
		}
        protected Int32 GetVertexPositions_private (System.IntPtr data) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetVertexPositions_private" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetVertexPositions_private(self, data);
		}
        protected Int32 GetVertexNormals_private (System.IntPtr data) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetVertexNormals_private" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetVertexNormals_private(self, data);
		}
        protected Int32 GetVertexColors_private (System.IntPtr data) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetVertexColors_private" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetVertexColors_private(self, data);
		}
        protected void SetVertexColors_private (System.IntPtr data, Int32 dataSize, Int32 mask, glitch.video.E_VERTEX_ATTRIBUTE attribute) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_SetVertexColors_private" + ". MeshComponent is disposed.");
			}
            MeshComponent_SetVertexColors_private(self, data, dataSize, mask, attribute);
		}
        /// <summary>
        /// Sizes the index array in GetAllTriangleIndices and bounds the loop in GetAllTriangles.
        /// </summary>
        protected Int32 GetTrianglesCount_private () {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetTrianglesCount_private" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetTrianglesCount_private(self);
		}
        protected Int32 GetTriangles_private (System.IntPtr data) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetTriangles_private" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetTriangles_private(self, data);
		}
        protected Int32 GetIndices_private (System.IntPtr data) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetIndices_private" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetIndices_private(self, data);
		}
        protected bool IsVertexAttributeShared_private (glitch.video.E_VERTEX_ATTRIBUTE attribute1, glitch.video.E_VERTEX_ATTRIBUTE attribute2) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_IsVertexAttributeShared_private" + ". MeshComponent is disposed.");
			}
            return MeshComponent_IsVertexAttributeShared_private(self, attribute1, attribute2);
		}
        protected void UnsharedVertexAttribute_private (glitch.video.E_VERTEX_ATTRIBUTE attribute) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_UnsharedVertexAttribute_private" + ". MeshComponent is disposed.");
			}
            MeshComponent_UnsharedVertexAttribute_private(self, attribute);
		}
        protected Int32 GetMaterialCount_private () {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetMaterialCount_private" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetMaterialCount_private(self);
		}
        /// <summary>
        /// Both the owner's material iterator and MeshPart.Material read handles through this.
        /// </summary>
        protected System.IntPtr GetMaterial_private (Int32 bufferIndex) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_GetMaterial_private" + ". MeshComponent is disposed.");
			}
            return MeshComponent_GetMaterial_private(self, bufferIndex);
		}
        /// <summary>
        /// SetMaterial and OverrideMaterial both call this before setting up skinning for the same
        /// index.
        /// </summary>
        protected void SetMaterial_private (Int32 bufferIndex, System.IntPtr handle) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_SetMaterial_private" + ". MeshComponent is disposed.");
			}
            MeshComponent_SetMaterial_private(self, bufferIndex, handle);
		}
        /// <summary>
        /// Called per buffer after a material change while Active, and for every part in OnActivate
        /// once Created.
        /// </summary>
        protected void SetupHardwareSkinning_private (Int32 meshBufferIdx) {
			System.IntPtr self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("MeshComponent", "Failed to call " + "MeshComponent_SetupHardwareSkinning_private" + ". MeshComponent is disposed.");
			}
            MeshComponent_SetupHardwareSkinning_private(self, meshBufferIdx);
		}
	}
}
