/*
 * Wraps a native mesh renderer handle. A managed list of MeshComponent objects is kept in step
 * with the native renderer's list of scene nodes, and the material is read and written through the
 * native handle. Adding appends one node natively, while removal rebuilds the whole native list
 * from the managed one. Most changes end with Update_private, the native update call, which
 * OnUpdate also makes on every update. Update_private, AddMesh_private and ClearMeshes_private
 * check for a zero handle first and throw ObjectDisposedException if they find one.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Ixtarex.Templates;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component("Graphics/Mesh Renderer", true)]


    public class MeshRendererComponent : SceneNodeComponent
    {
        /// <summary>
        /// The value is held only on the native side and is read through Material_private, so no
        /// managed field backs it.
        /// </summary>
        [TemplateIgnore(true)]
        public Material Material
        {
            get { return Material.FromHandle(Material_private); }
            // Null is stored as a zero handle, and every set is followed by the native update.
            set { Material_private = value != null ? value.Handle : IntPtr.Zero; Update_private(); }
        }

        /// <summary>
        /// Managed copy of the meshes added natively; RemoveMesh replays it to rebuild the native
        /// list.
        /// </summary>
        private List<MeshComponent> meshes = new List<MeshComponent>();

        public MeshRendererComponent() : this(IntPtr.Zero)
        {
        }

        public MeshRendererComponent(IntPtr sceneNode) : base(sceneNode)
        {
        }

        /// <summary>
        /// A mesh already in the list is ignored, so the same mesh is not added twice. Unlike
        /// RemoveMesh, this does not run the native update.
        /// </summary>
        public void AddMesh(MeshComponent mesh)
        {
            if(!meshes.Contains(mesh))
            {
                meshes.Add(mesh);
                AddMesh_private(mesh.SceneNode);
            }
        }

        /// <summary>
        /// Removal clears the native list, re-adds every remaining mesh in order, then runs the
        /// native update; removing a mesh that is not present does nothing. Example: removing B
        /// from [A, B, C] clears the native list and then adds A and C.
        /// </summary>
        public void RemoveMesh(MeshComponent mesh)
        {
            if(meshes.Remove(mesh))
            {
                UpdateMeshList();
            }
        }

        /// <summary>
        /// Clears both lists but, unlike RemoveMesh, does not call Update_private afterwards.
        /// </summary>
        public void ClearMeshes()
        {
            meshes.Clear();
            ClearMeshes_private();
        }

        private void UpdateMeshList()
        {
            ClearMeshes_private();
            foreach(var mesh in meshes)
            {
                AddMesh_private(mesh.SceneNode);
            }
            Update_private();
        }

        public void UpdateBoundingBox()
        {
            Update_private();
        }

        /// <summary>
        /// In the editor, the native update runs only while World.IsRunning.
        /// </summary>
        public override void OnEditorUpdate()
        {
            if(World.IsRunning)
            {
                Update_private();
            }
        }

        public override void OnUpdate()
        {
            Update_private();
        }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MeshRendererComponent_Construct();

        /// <summary>
        /// Creates the native object and passes its handle to InitSelf.
        /// </summary>
        protected override void ConstructNative()
        {
            InitSelf(MeshRendererComponent_Construct(), true);
        }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MeshRendererComponent_Update_private(IntPtr self);

        /// <summary>
        /// Reads the handle from INativeReference.Self on every call, so a disposed component
        /// throws ObjectDisposedException instead of passing a zero handle to native code.
        /// </summary>
        protected void Update_private()
        {
            var _self = ((INativeReference)this).Self;
            if(_self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("MeshRendererComponent", "Failed to call MeshRendererComponent_Update_private. MeshRendererComponent is disposed.");
            }
            MeshRendererComponent_Update_private(_self);
        }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MeshRendererComponent_AddMesh_private(IntPtr self, IntPtr mesh);

        protected void AddMesh_private(IntPtr mesh)
        {
            var _self = ((INativeReference)this).Self;
            if(_self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("MeshRendererComponent", "Failed to call MeshRendererComponent_AddMesh_private. MeshRendererComponent is disposed.");
            }
            MeshRendererComponent_AddMesh_private(_self, mesh);
        }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MeshRendererComponent_ClearMeshes_private(IntPtr self);

        protected void ClearMeshes_private()
        {
            var _self = ((INativeReference)this).Self;
            if(_self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("MeshRendererComponent", "Failed to call MeshRendererComponent_ClearMeshes_private. MeshRendererComponent is disposed.");
            }
            MeshRendererComponent_ClearMeshes_private(_self);
        }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MeshRendererComponent_GetMaterial_private(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MeshRendererComponent_SetMaterial_private(IntPtr self, IntPtr material);

        /// <summary>
        /// Raw native material handle behind the Material property; zero means no material.
        /// </summary>
        protected IntPtr Material_private
        {
            get { return MeshRendererComponent_GetMaterial_private(((INativeReference)this).Self); }
            set { MeshRendererComponent_SetMaterial_private(((INativeReference)this).Self, value); }
        }
    }
}
