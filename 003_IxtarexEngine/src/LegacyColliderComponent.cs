/*
 * Runs line-collision queries for colliders. The abstract base checks the collider's layer bit
 * against the caller's mask and only then calls the derived CollideWithLine, while
 * collider-against-collider queries always report nothing. The mesh subclass wraps a native object
 * through P/Invoke. Its constructor creates the native handle and binds it to the mesh's scene
 * node, then rebinds whenever the mesh raises SceneNodeBound. Dispose raises Disposing, which
 * unsubscribes from the mesh, and then destroys the owned handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Templates;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    public abstract class LegacyColliderComponent : Component, ICollisionHandler, ICollider
    {
        /// <summary>
        /// Constructing any derived collider sets the World-wide SupportsLegacyColliders flag.
        /// </summary>
        protected LegacyColliderComponent()
        {
            World.SupportsLegacyColliders = true;
        }

        [TemplateIgnore(true)]
        [System.ComponentModel.Browsable(false)]    //This should be visible to the script but not in the editor.
        public CollisionLayer CollisionLayer { get; set; }

        [Choice("CollisionLayerName_Values")]
        public string CollisionLayerName
        {
            // The getter returns an empty name while World.Physics is null, but the setter needs
            // World.Physics to be set.
            get { return World.Physics != null ? World.Physics.CollisionLayerToName(CollisionLayer) : ""; }
            set { CollisionLayer = World.Physics.NameToCollisionLayer(value); }
        }

        [System.ComponentModel.Browsable(false)]    //This should be visible to the script but not in the editor.
        [TemplateIgnore(true)]
        public Dictionary<string, string> CollisionLayerName_Values
        {
            get
            {
                // Maps each layer name to itself so the Choice attribute can offer the names as
                // options. ToDictionary throws if two layers share a name.
                return World.Physics.Layers.ToDictionary(x => x);
            }
        }

        public CollisionResult CollideClosestWithLine(Line3 line, CollisionMask layerMask)
        {
            // The collider's own layer is turned into a single bit and tested against the mask.
            // For example, layer 3 with mask 0b1000 runs the test, while mask 0b0100 returns
            // CollisionResult.False without touching geometry.
            if (((1 << (int)CollisionLayer) & (int)layerMask) != 0)
                return CollideWithLine(line);
            else
                return CollisionResult.False;
        }

        public bool CollideAnyWithLine(Line3 line, CollisionMask layerMask)
        {
            return CollideClosestWithLine(line, layerMask).Collided;
        }

        public IEnumerable<CollisionResult> CollideAllWithLine(Line3 line, CollisionMask layerMask)
        {
            // A legacy collider reports only its closest hit, so the sequence holds at most one
            // result.
            CollisionResult result = CollideClosestWithLine(line, layerMask);
            if (result.Collided)
                yield return result;
        }

        /// <summary>
        /// Legacy colliders never report collider-against-collider contacts, so this returns an
        /// empty sequence and the next method returns CollisionResult.False.
        /// </summary>
        IEnumerable<ICollider> ICollisionHandler.CollideWithCollider(ICollider collider)
        {
            return Enumerable.Empty<ICollider>();
        }

        CollisionResult ICollisionHandler.CollideClosestWithCollider(ICollider collider, Vector3 displacement)
        {
            return CollisionResult.False;
        }

        public abstract CollisionResult CollideWithLine(Line3 line);
    }



    [Component("Physics/Legacy/Legacy Mesh Collider", false)]
    public class LegacyMeshColliderComponent : LegacyColliderComponent, IDisposable, INativeReference
    {
        // Entry points
        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void LegacyMeshColliderComponent_Destruct(IntPtr self);
        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern IntPtr LegacyMeshColliderComponent_Construct();
        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void LegacyMeshColliderComponent_BindToSceneNode_private(IntPtr self, IntPtr meshNode);
        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        private static extern bool LegacyMeshColliderComponent_CanCreateFrom_private(IntPtr sceneNode);
        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        private static extern bool LegacyMeshColliderComponent_CollideWithLine_private(IntPtr self, IntPtr line, IntPtr o_collisionPoint, IntPtr o_collisionNormal, IntPtr o_nearestVertex);
        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        private static extern bool LegacyMeshColliderComponent_GetPickable(IntPtr self);
        [System.Runtime.InteropServices.DllImport("nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void LegacyMeshColliderComponent_SetPickable(IntPtr self, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool pickable);

        // Internal handle
        [TemplateIgnore(true)]
        private IntPtr self;

        /// <summary>
        /// Raised only from an explicit Dispose, never when Dispose2 runs with disposing false.
        /// </summary>
        protected event Action Disposing;

        /// <summary>
        /// With autoDestroy false the handle is not owned: the finalizer is suppressed and
        /// CloseHandle will not destroy the native object.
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

        private void CloseHandle()
        {
            // The handle is zeroed after destruction so a second call cannot destroy it twice, and
            // the guarded wrappers then throw ObjectDisposedException.
            if (self != IntPtr.Zero && autoDestroy)
            {
                LegacyMeshColliderComponent_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        [TemplateIgnore(true)]
        IntPtr INativeReference.Self
        {
            get { return self; }
        }

        private bool autoDestroy = true;

        void IDisposable.Dispose()
        {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            ((IDisposable)this).Dispose();
        }

        private bool disposed = false;
        /// <summary>
        /// The disposed flag limits this to one run. Disposing handlers are raised only when
        /// disposing is true, while the native handle is closed in both cases.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Action disposeHandler = Disposing;
                    if (disposeHandler != null)
                    {
                        disposeHandler();
                    }
                }
                CloseHandle();

                disposed = true;
            }
        }

        /// <summary>
        /// This only writes a warning. It runs for instances that were never disposed and whose
        /// finalization was not suppressed.
        /// </summary>
        ~LegacyMeshColliderComponent()
        {
            Console.WriteLine("WARNING: Object of type LegacyMeshColliderComponent was not disposed");
        }

        protected virtual void ConstructNative()
        {
            // The new native object is owned by this instance and is destroyed on dispose.
            InitSelf(LegacyMeshColliderComponent_Construct(), true);
        }

        protected void BindToSceneNode_private(IntPtr meshNode)
        {
            // The binding and collision wrappers both fail fast once the handle has been zeroed by
            // CloseHandle.
            IntPtr self = ((INativeReference)this).Self;
            if (self == IntPtr.Zero) { throw new ObjectDisposedException("LegacyMeshColliderComponent", "Failed to call LegacyMeshColliderComponent_BindToSceneNode_private. LegacyMeshColliderComponent is disposed."); }
            LegacyMeshColliderComponent_BindToSceneNode_private(self, meshNode);
        }

        protected static bool CanCreateFrom_private(IntPtr sceneNode)
        {
            return LegacyMeshColliderComponent_CanCreateFrom_private(sceneNode);
        }

        protected unsafe bool CollideWithLine_private(Line3 line, IntPtr o_collisionPoint, IntPtr o_collisionNormal, IntPtr o_nearestVertex)
        {
            IntPtr self = ((INativeReference)this).Self;
            if (self == IntPtr.Zero) { throw new ObjectDisposedException("LegacyMeshColliderComponent", "Failed to call LegacyMeshColliderComponent_CollideWithLine_private. LegacyMeshColliderComponent is disposed."); }
            // line is a by-value parameter on the stack, so its address can be taken without
            // pinning. The pointer is valid only for the duration of the native call.
            IntPtr pValue2 = (IntPtr)(&line);
            return LegacyMeshColliderComponent_CollideWithLine_private(self, pValue2, o_collisionPoint, o_collisionNormal, o_nearestVertex);
        }


        public MeshComponent Mesh { get; protected set; }
        public bool Pickable
        {
            get
            {
                return LegacyMeshColliderComponent_GetPickable(((INativeReference)this).Self);
            }
            set
            {
                LegacyMeshColliderComponent_SetPickable(((INativeReference)this).Self, value);
            }
        }


        /// <summary>
        /// The native object must exist before binding, because BindToSceneNode_private throws on a
        /// zero handle. The owning GameObject must already have a MeshComponent, otherwise Mesh is
        /// null and binding fails.
        /// </summary>
        public LegacyMeshColliderComponent()
        {
            ConstructNative();

            Mesh = GameObject.GetComponent<MeshComponent>();

            BindToSceneNode_private(Mesh.SceneNode);
            // Keeps the native collider bound to whichever scene node the mesh currently uses. The
            // subscription is removed in this_Disposing.
            Mesh.SceneNodeBound += new EventHandler(mesh_SceneNodeBound);
            Disposing += new Action(this_Disposing);
        }

        /// <summary>
        /// Same sequence as the default constructor, but it binds to the given mesh rather than
        /// looking one up on the GameObject.
        /// </summary>
        public LegacyMeshColliderComponent(MeshComponent mesh)
        {
            ConstructNative();

            Mesh = mesh;

            BindToSceneNode_private(mesh.SceneNode);
            mesh.SceneNodeBound += new EventHandler(mesh_SceneNodeBound);
            Disposing += new Action(this_Disposing);
        }

        void this_Disposing()
        {
            if (Mesh != null)
                Mesh.SceneNodeBound -= new EventHandler(mesh_SceneNodeBound);
        }

        void mesh_SceneNodeBound(object sender, EventArgs e)
        {
            BindToSceneNode_private(Mesh.SceneNode);
        }

        /// <summary>
        /// Determines whether the mesh of a collider can be collided against.
        /// Please make sure Mesh.SceneNode is not null.
        /// </summary>
        /// <param name="mesh"></param>
        /// <returns></returns>
        public static bool CanCreateFrom(MeshComponent mesh)
        {
            // Static, so it needs no native instance and can be used before constructing a
            // collider.
            return CanCreateFrom_private(mesh.SceneNode);
        }

        public override unsafe CollisionResult CollideWithLine(Line3 line)
        {
            // The outputs start at zero and are locals, so taking their addresses needs no fixed
            // block. The native call writes through these pointers.
            Vector3 collisionPoint = Vector3.Zero;
            Vector3 collisionNormal = Vector3.Zero;
            Vector3 nearestVertex = Vector3.Zero;
            Vector3* pcollisionPoint = &collisionPoint;
            Vector3* pcollisionNormal = &collisionNormal;
            Vector3* penearestVertex = &nearestVertex;
            if (CollideWithLine_private(line, (IntPtr)pcollisionPoint, (IntPtr)pcollisionNormal, (IntPtr)penearestVertex))
            {
                return new CollisionResult()
                {
                    Collided = true,
                    CollisionPoint = collisionPoint,
                    CollisionNormal = collisionNormal,
                    NearestVertex = nearestVertex,
                    Collider = this
                };
            }
            else
            {
                // On a miss the output vectors are discarded.
                return CollisionResult.False;
            }
        }

        /// <summary>
        /// Runs the same native line test but returns only the nearest vertex. A miss yields
        /// Vector3.Zero, which cannot be told apart from a real vertex at the origin.
        /// </summary>
        public unsafe Vector3 GetNearestVertex(Line3 line)
        {
            Vector3 collisionPoint = Vector3.Zero;
            Vector3 collisionNormal = Vector3.Zero;
            Vector3 nearestVertex = Vector3.Zero;
            Vector3* pcollisionPoint = &collisionPoint;
            Vector3* pcollisionNormal = &collisionNormal;
            Vector3* penearestVertex = &nearestVertex;

            if (CollideWithLine_private(line, (IntPtr)pcollisionPoint, (IntPtr)pcollisionNormal, (IntPtr)penearestVertex))
                return nearestVertex;
            else
                return Vector3.Zero;

        }
    }
}
