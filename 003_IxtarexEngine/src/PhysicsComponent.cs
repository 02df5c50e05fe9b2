/*
 * Bridges managed game code to a native physics world, held through one pointer handle per
 * instance. The constructor builds the native object and a default collision matrix. OnCreate
 * registers the handle and sends that matrix to native code, and SetCollisionBetweenLayers sends
 * it again after each change. Query methods hand stack locals or pinned arrays to native
 * functions, which fill them with points, normals, material ids and collider pointers. Static
 * handle dictionaries and materialMap then turn those pointers and ids back into managed objects.
 * Wrappers that pass the handle check it first through GetLiveHandle, so after Dispose they throw
 * ObjectDisposedException instead of reaching native code.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Sequences;
using Ixtarex.Templates;
using Ixtarex.Util;
using Ixtarex.Aspects;

namespace Ixtarex.Engine {

    [KeepInHeadlessModeAttribute(true)]
    [Scriptable]
    [Component("Global Components/Physics", true)]
    public class PhysicsComponent : Component, ICollisionHandler, IDisposable, INativeReference {
        /// <summary>
        /// Read once in the constructor, so changing it affects only instances built afterwards.
        /// Multithreading is also skipped when PlatformInfo.CurrentPlatform casts to 0.
        /// </summary>
        public static bool PhysicsMultithreaded { get; set; } = true;

        /// <summary>Mapping from handles received from native code to their corresponding instances.</summary>
        static ConcurrentDictionary<IntPtr, PhysicsComponent>
            physicsComponentByHandles = new ConcurrentDictionary<IntPtr, PhysicsComponent>(MoreRuntime.IntPtrEqualityComparer);

        /// <summary>Registers an instance in the mapping between handles and instances.</summary>
        internal static void Register(PhysicsComponent o) {
            // TryAdd leaves an existing entry for the same handle unchanged and returns false
            // without throwing, so registering twice does nothing. The key is the handle stored by
            // InitSelf, so this must run after ConstructNative.
            physicsComponentByHandles.TryAdd(((INativeReference) o).Self, o);
        }

        /// <summary>Unregisters an instance from the mapping between handles and instances.</summary>
        internal static void Unregister(PhysicsComponent o) {
            PhysicsComponent dummy;
            // TryRemove on a handle that isn't present just returns false, and the removed value
            // is discarded.
            physicsComponentByHandles.TryRemove(((INativeReference) o).Self, out dummy);
        }

        /// <summary>
        /// Game-defined layer names, where index i becomes CollisionLayer value 9 + i. Replacing
        /// the list through the setter does not send the collision matrix again, so the native row
        /// count changes only on the next ApplyCollisionMatrix.
        /// </summary>
        List<string> gameLayers = new List<string>();
        public List<string> GameLayers {
            get { return gameLayers; }
            set { gameLayers = value; }
        }

        /// <summary>
        /// Yields the nine built-in names for values 0 to 8 first, then each game layer in order,
        /// so the position in this sequence equals the CollisionLayer value. It is lazy and reads
        /// GameLayers only when enumerated.
        /// </summary>
        public IEnumerable<string> Layers {
            get {
                const int numberOfPhysicsLayers = 9;
                for (int layer = 0; layer < numberOfPhysicsLayers; layer++) {
                    yield return CollisionLayerToName((CollisionLayer) layer);
                }

                foreach (var layer in GameLayers) {
                    yield return layer;
                }
            }
        }

        /// <summary>
        /// Matches the length of Layers, so two game layers give 11.
        /// </summary>
        public int LayersCount {
            get { return 9 + GameLayers.Count; }
        }

        public string CollisionLayerToName(CollisionLayer layer) {
            // Values 9 and up index GameLayers. With GameLayers ["Water"], layer 9 gives "Water"
            // and layer 10 throws ArgumentOutOfRangeException from the list indexer. Lower values
            // return the enum member name, or null if the value has no named member.
            if ((int) layer >= 9) {
                return GameLayers[(int) layer - 9];
            }
            else {
                return Enum.GetName(typeof(CollisionLayer), layer);
            }
        }

        public CollisionLayer NameToCollisionLayer(string name) {
            // Game layer names are checked before the enum, so a game layer named like a built-in
            // member shadows it. IndexOf takes the first match.
            var layerIndex = GameLayers.IndexOf(name);
            if (layerIndex != -1) {
                return (CollisionLayer) (9 + layerIndex);
            }

            // Enum.Parse throws ArgumentException for a name that is neither a game layer nor an
            // enum member.
            return (CollisionLayer) Enum.Parse(typeof(CollisionLayer), name);
        }

        public CollisionMask NameToCollisionMask(string name) {
            // One bit per layer. The first entry of GameLayers is layer 9, which gives the mask 1
            // << 9 = 512. For layers of 32 or more the shift wraps, since C# takes int shift
            // counts modulo 32.
            return (CollisionMask) (1 << (int) NameToCollisionLayer(name));
        }

        /// <summary>
        /// Filled with defaults in the constructor and sent to native code by ApplyCollisionMatrix.
        /// Assigning a new matrix here does not send it.
        /// </summary>
        public CollisionMatrix CollisionMatrix { get; set; }

        public PhysicsComponent() {
            // Multithreading is requested only when the platform value is not 0 and
            // PhysicsMultithreaded is true. The returned handle is stored through InitSelf as
            // owned.
            ConstructNative((int) PlatformInfo.CurrentPlatform != 0 && PhysicsMultithreaded);
            // ThreadInit is a static method, so every instance subscribes the same delegate.
            // Removing it first keeps a single subscription however many components are built.
            World.ThreadInit -= ThreadInit;
            World.ThreadInit += ThreadInit;

            CollisionMatrix = new CollisionMatrix();
            // Starts with each of the first 16 layers colliding with all layers, then clears the
            // exceptions below.
            for (int i = 0; i < 16; i++) {
                CollisionMatrix[(CollisionLayer) i] = CollisionMask.All;
            }

            // Static against Static, Static against Keyframe, Keyframe against Keyframe and Debris
            // against Debris don't collide.
            CollisionMatrix[CollisionLayer.Static, CollisionLayer.Static] = false;
            CollisionMatrix[CollisionLayer.Static, CollisionLayer.Keyframe] = false;
            CollisionMatrix[CollisionLayer.Keyframe, CollisionLayer.Keyframe] = false;
            CollisionMatrix[CollisionLayer.Debris, CollisionLayer.Debris] = false;

            // Each query layer starts with an empty mask and gains one layer, so QueryStatic hits
            // only Static and QueryDynamic hits only Dynamic.
            CollisionMatrix[CollisionLayer.QueryStatic] = CollisionMask.None;
            CollisionMatrix[CollisionLayer.QueryStatic, CollisionLayer.Static] = true;
            CollisionMatrix[CollisionLayer.QueryDynamic] = CollisionMask.None;
            CollisionMatrix[CollisionLayer.QueryDynamic, CollisionLayer.Dynamic] = true;

            // Both editor layers get an empty collision mask for their own row.
            CollisionMatrix[CollisionLayer.Editor] = CollisionMask.None;
            CollisionMatrix[CollisionLayer.EditorOverlay] = CollisionMask.None;
        }

        protected override void OnCreate() {
            // The handle enters the lookup map first. The matrix the constructor built then
            // reaches native code for the first time, since the constructor only stores it.
            Register(this);
            ApplyCollisionMatrix();
        }

        protected override void OnDestroy() {
            Unregister(this);
        }

        /// <summary>
        /// Maps native material ids to their components. The Register and Unregister methods below
        /// keep it filled, and GetPhysicsMaterial reads it to turn ids returned by queries into
        /// components.
        /// </summary>
        private Dictionary<int, PhysicsMaterialComponent> materialMap = new Dictionary<int, PhysicsMaterialComponent>();

        public override void OnStart() {
            // Throws ObjectDisposedException if the handle is already gone, in which case
            // GarbageCollect is not reached.
            OnStart_private();

            GarbageCollect();
        }

        public void RegisterPhysicsMaterial(PhysicsMaterialComponent materialComp) {
            // Dictionary.Add throws ArgumentException on a duplicate MaterialId, which also keeps
            // the native registration from running.
            materialMap.Add(materialComp.MaterialId, materialComp);
            RegisterMaterial_private(materialComp.MaterialId, materialComp.Color);
        }

        public void UnregisterPhysicsMaterial(PhysicsMaterialComponent materialComp) {
            // Removing an unknown id returns false without error, and the native unregister is
            // still called with that id.
            materialMap.Remove(materialComp.MaterialId);
            UnregisterMaterial_private(materialComp.MaterialId);
        }

        public void SetCollisionBetweenLayers(CollisionLayer firstLayer, CollisionLayer secondLayer, bool collisionEnabled) {
            // Only the given pair changes, then the whole matrix is sent again.
            CollisionMatrix[firstLayer, secondLayer] = collisionEnabled;
            ApplyCollisionMatrix();
        }

        /// <summary>
        /// Data stays pinned only while the native call runs. The native side is told LayersCount
        /// rows, at most the rows Data holds.
        /// </summary>
        private unsafe void ApplyCollisionMatrix() {
            // Data must hold at least one element, because taking Data[0] of an empty array throws
            // IndexOutOfRangeException. With two game layers and a 16-entry Data, Min(11, 16)
            // sends 11 rows.
            fixed (int* pCollisionMatrix = &CollisionMatrix.Data[0]) {
                SetCollisionFilter_private((IntPtr) pCollisionMatrix, System.Math.Min(LayersCount, CollisionMatrix.Data.Length));
            }
        }

        public PhysicsMaterialComponent GetPhysicsMaterial(int materialId) {
            // TryGetValue leaves mat null for an unregistered id, so an unknown material id in a
            // query result gives a null PhysicsMaterial rather than an exception.
            if (materialMap != null) {
                PhysicsMaterialComponent mat;
                materialMap.TryGetValue(materialId, out mat);
                return mat;
            }
            return null;
        }

        /// <summary>
        ///     Returns the native id of a physics material that can be set with ICollider.PhysicsMaterial method.
        /// </summary>
        /// <param name="materialName">Name of the physics material.</param>
        /// <returns>The id of the <see cref="PhysicsMaterialComponent"/> that can be used to get the instance with GetPhysicsMaterial method. -1 if not found.</returns>
        public int GetPhysicMaterialId(string materialName) {
            // Look for the desired material first
            PhysicsMaterialComponent dummy = this.World.Root.AllComponents.OfType<PhysicsMaterialComponent>().FirstOrDefault(x => x.Name == materialName);
            // Both searches walk every component under the world root and take the first name
            // match, so duplicate names resolve to the earliest one found.
            if (dummy == null) {
                // Fallback on the default material
                dummy = this.World.Root.AllComponents.OfType<PhysicsMaterialComponent>().FirstOrDefault(x => x.Name == "Default");
                if (dummy == null) {
                    return -1; // failed to find both material or the default material, return defaultValue
                }
            }

            return dummy.MaterialId;
        }

        [Scriptable]
        public void ApplyImpulseInRange(Vector3 center, float radius, float magnitude)
        {
            // The sphere query uses the QueryDynamic layer, which the default matrix lets hit only
            // Dynamic, and returns at most 32 colliders. Colliders that aren't rigid bodies are
            // skipped.
            foreach (var rb in CollideWithSphere(center, radius, CollisionLayer.QueryDynamic).OfType<RigidBodyComponent>())
            {
                Vector3 dir = rb.WorldCenterOfMass - center;
                float dist = dir.Length;
                // Falloff is linear. With radius 10 and magnitude 100, a body 4 away gets 100 * (1
                // - 0.4) = 60, and one 10 or more away gets 0 because the ratio is clamped to 1.
                float finalMagnitude = magnitude * (1f - GameMath.Clamp01(dist / radius));
                // The impulse points from the center toward the body's center of mass, pushing it
                // outward.
                dir.SetLength(finalMagnitude);
                rb.ApplyLinearImpulse(dir);
            }
        }

        internal static void Register(PhysicsObjectComponent o)
        {
            // Lets query results, which come back as raw collider pointers, be resolved to managed
            // objects. A second add for the same handle is ignored.
            physicsObjectsByHandles.TryAdd(((INativeReference) o).Self, o);
        }

        internal static void Unregister(PhysicsObjectComponent o)
        {
            PhysicsObjectComponent dummy;
            physicsObjectsByHandles.TryRemove(((INativeReference) o).Self, out dummy);
        }

        /// <summary>
        /// Returns null when the pointer has no registered object. The query methods instead use
        /// the dictionary indexer, which throws KeyNotFoundException.
        /// </summary>
        public static PhysicsObjectComponent GetPhysicsObjectFromNativePtr(IntPtr p)
        {
            PhysicsObjectComponent clientObject;
            physicsObjectsByHandles.TryGetValue(p, out clientObject);
            return clientObject;
        }

        static ConcurrentDictionary<IntPtr, PhysicsObjectComponent>
            physicsObjectsByHandles = new ConcurrentDictionary<IntPtr, PhysicsObjectComponent>(MoreRuntime.IntPtrEqualityComparer);

        public int ActiveRigidBodiesCount
        {
            // Recounted on every read by enumerating all active rigid bodies, leaving out frozen
            // and hard-animated ones.
            get { return this.World.EnumerateActiveComponents<RigidBodyComponent>().Count(x => !x.Frozen && !x.HardAnimated); }
        }

        unsafe CollisionResult ICollisionHandler.CollideClosestWithLine(Line3 line, CollisionMask layerMask) {
            // These locals sit on the stack where the garbage collector can't move them, so their
            // addresses are passed without fixed. Native code writes the results into them.
            Vector3 collisionPoint = Vector3.Zero;
            Vector3 collisionNormal = Vector3.Zero;
            Int32 collisionMaterial = 0;
            IntPtr collider = IntPtr.Zero;
            bool ret = CollideClosestWithLine_private(line, (int) layerMask,
                                                      (IntPtr) (&collisionPoint),
                                                      (IntPtr) (&collisionNormal),
                                                      (IntPtr) (&collisionMaterial),
                                                      (IntPtr) (&collider));

            // On a miss, the shared CollisionResult.False is returned and whatever native code
            // wrote is ignored.
            if (!ret) {
                return CollisionResult.False;
            }

            // An unregistered material id resolves to null. The collider pointer, however, must be
            // in physicsObjectsByHandles, or the indexer throws KeyNotFoundException.
            return new CollisionResult {
                Collided = true,
                CollisionPoint = collisionPoint,
                CollisionNormal = collisionNormal,
                PhysicsMaterial = GetPhysicsMaterial(collisionMaterial),
                Collider = physicsObjectsByHandles[collider],
            };
        }

        /// <summary>
        /// Reports only whether anything on the mask is hit, with no hit details.
        /// </summary>
        bool ICollisionHandler.CollideAnyWithLine(Line3 line, CollisionMask layerMask) {
            return CollideAnyWithLine_private(line, (int) layerMask);
        }

        IEnumerable<CollisionResult> ICollisionHandler.CollideAllWithLine(Line3 line, CollisionMask layerMask) {
            // Native code is told this capacity, so at most 16 hits come back from one query.
            const int MAX_RESULTS = 16;
            var outputCollisionPoints = new Vector3[MAX_RESULTS];
            var outputCollisionNormals = new Vector3[MAX_RESULTS];
            var outputCollisionMaterials = new Int32[MAX_RESULTS];
            var outputCollider = new IntPtr[MAX_RESULTS];

            int count;
            unsafe {
                // The four arrays stay pinned only during the native call. Results are read
                // afterwards from the managed arrays, not through the pointers.
                fixed (Vector3 * pOutputCollisionPoints = &outputCollisionPoints[0]) {
                    fixed (Vector3 * pOutputCollisionNormals = &outputCollisionNormals[0]) {
                        fixed (Int32 * pOutputCollisionMaterials = &outputCollisionMaterials[0]) {
                            fixed (IntPtr * pOutputCollider = &outputCollider[0]) {
                                count = CollideAllWithLine_private(line, (int) layerMask,
                                                                   (IntPtr) pOutputCollisionPoints,
                                                                   (IntPtr) pOutputCollisionNormals,
                                                                   (IntPtr) pOutputCollisionMaterials,
                                                                   (IntPtr) pOutputCollider, MAX_RESULTS);
                            }
                        }
                    }
                }
            }
            // The iterator is lazy, so collider lookups happen only when the caller enumerates. A
            // collider unregistered in between makes the enumeration throw KeyNotFoundException.
            return GenerateCollisionResults(outputCollisionPoints, outputCollisionNormals, outputCollisionMaterials, outputCollider, count);
        }

        /// <summary>
        /// Builds one result per hit from entry i of each parallel array, for the first count
        /// entries.
        /// </summary>
        private IEnumerable<CollisionResult> GenerateCollisionResults(Vector3[] collisionPoints, Vector3[] collisionNormals, Int32[] collisionMaterials, IntPtr[] colliders, int count) {
            for (var i = 0; i < count; i++) {
                yield return new CollisionResult {
                    Collided = true,
                    CollisionPoint = collisionPoints[i],
                    CollisionNormal = collisionNormals[i],
                    Collider = physicsObjectsByHandles[colliders[i]],
                    PhysicsMaterial = GetPhysicsMaterial(collisionMaterials[i])
                };
            }
        }

        IEnumerable<ICollider> ICollisionHandler.CollideWithCollider(ICollider collider) {
            // At most 32 overlapping colliders are returned per query.
            const int MaxResults = 32;
            var outputColliders = new IntPtr[MaxResults];

            int count;
            unsafe {
                fixed (IntPtr* pOutputColliders = &outputColliders[0]) {
                    // The query collider is passed by its own native handle, so it must implement
                    // INativeReference, or the cast throws InvalidCastException.
                    count = CollideWithCollider_private(((INativeReference) collider).Self, (IntPtr)pOutputColliders, MaxResults);
                }
            }

            return GenerateCollisionResults(outputColliders, count);
        }

        /// <summary>
        /// Takes a single layer value rather than a mask, and is used by ApplyImpulseInRange.
        /// </summary>
        IEnumerable<ICollider> CollideWithSphere(Vector3 center, float radius, CollisionLayer layer)
        {
            const int MaxResults = 32;
            var outputColliders = new IntPtr[MaxResults];

            int count;
            unsafe
            {
                fixed (IntPtr* pOutputColliders = &outputColliders[0])
                {
                    count = CollideWithSphere_private(center, radius, (int) layer, (IntPtr) pOutputColliders, MaxResults);
                }
            }

            return GenerateCollisionResults(outputColliders, count);
        }

        /// <summary>
        /// Lazy like the other overload: each pointer is looked up only when enumerated and must be
        /// registered by then.
        /// </summary>
        private IEnumerable<ICollider> GenerateCollisionResults(IntPtr[] colliders, int count) {
            for (var i = 0; i < count; i++) {
                yield return physicsObjectsByHandles[colliders[i]];
            }
        }

        /// <summary>
        /// Follows the same steps as CollideClosestWithLine, with the displacement passed by the
        /// address of its parameter copy. No material is reported, so PhysicsMaterial is not set in
        /// the result.
        /// </summary>
        unsafe CollisionResult ICollisionHandler.CollideClosestWithCollider(ICollider collider, Vector3 displacement) {
            Vector3 collisionPoint = Vector3.Zero;
            Vector3 collisionNormal = Vector3.Zero;
            IntPtr resultCollider = IntPtr.Zero;
            bool ret = CollideClosestWithCollider_private(((INativeReference) collider).Self, displacement,
                                                      (IntPtr) (&collisionPoint),
                                                      (IntPtr) (&collisionNormal),
                                                      (IntPtr) (&resultCollider));

            if (!ret) {
                return CollisionResult.False;
            }

            return new CollisionResult {
                Collided = true,
                CollisionPoint = collisionPoint,
                CollisionNormal = collisionNormal,
                Collider = physicsObjectsByHandles[resultCollider]
            };
        }

        /// <summary>
        /// The native handle. IntPtr.Zero means the object was never built or has been destroyed,
        /// and GetLiveHandle checks for that before each call.
        /// </summary>
        [TemplateIgnore(true)]
        private IntPtr self;
        private bool disposed;
        /// <summary>
        /// When false, CloseHandle leaves the native object alone. ConstructNative always passes
        /// true.
        /// </summary>
        private bool autoDestroy = true;

        [TemplateIgnore(true)]
        IntPtr INativeReference.Self {
            get { return self; }
        }

        /// <summary>
        /// Raised by Dispose2 only when disposing is true, before the handle is closed.
        /// </summary>
        protected event Action Disposing;

        /// <summary>
        /// If the instance doesn't own the native object, finalization is suppressed so the
        /// finalizer warning never prints for it.
        /// </summary>
        protected void InitSelf(IntPtr _self, bool autoDestroy = true) {
            self = _self;
            this.autoDestroy = autoDestroy;
            if (!autoDestroy) {
                GC.SuppressFinalize(this);
            }
        }

        private void CloseHandle() {
            // Zeroing self after destruction makes a second close do nothing and makes every later
            // GetLiveHandle throw.
            if (self != IntPtr.Zero && autoDestroy) {
                PhysicsComponent_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Suppressing finalization after disposal keeps the finalizer warning from printing.
        /// </summary>
        void IDisposable.Dispose() {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The public method forwards to the explicit implementation, so both routes run the same
        /// steps.
        /// </summary>
        public void Dispose() {
            ((IDisposable) this).Dispose();
        }

        protected virtual void Dispose2(bool disposing) {
            // The disposed flag makes repeat calls return at once. It is set only after
            // CloseHandle returns, so an exception from the handler or from native destruction
            // leaves it false.
            if (disposed) {
                return;
            }
            if (disposing) {
                var handler = Disposing;
                if (handler != null) {
                    handler();
                }
            }
            CloseHandle();
            disposed = true;
        }

        /// <summary>
        /// Only logs a warning. It neither calls Dispose2 nor destroys the native object, so the
        /// native side is released only through Dispose.
        /// </summary>
        ~PhysicsComponent() {
            Console.WriteLine("WARNING: Object of type PhysicsComponent was not disposed");
        }

        /// <summary>
        /// U1 marshals the bool as one byte. This runs from the base constructor, before any
        /// derived constructor body.
        /// </summary>
        protected virtual void ConstructNative([MarshalAs(UnmanagedType.U1)] bool useMultithreading) {
            InitSelf(PhysicsComponent_Construct(useMultithreading), true);
        }

        /// <summary>
        /// This method and the ThreadInit, ThreadQuit, GarbageCollect and GetInternalMemoryUsage
        /// wrappers take no handle, so they work whether or not any instance is live.
        /// </summary>
        public static void SystemQuit() {
            PhysicsComponent_SystemQuit();
        }

        /// <summary>
        /// The constructor subscribes this method to World.ThreadInit.
        /// </summary>
        public static void ThreadInit() {
            PhysicsComponent_ThreadInit();
        }

        public static void ThreadQuit() {
            PhysicsComponent_ThreadQuit();
        }

        public static void GarbageCollect() {
            PhysicsComponent_GarbageCollect();
        }

        public static int GetInternalMemoryUsage() {
            return PhysicsComponent_GetInternalMemoryUsage();
        }

        /// <summary>Returns the native handle, or throws if the instance has already been disposed.</summary>
        private IntPtr GetLiveHandle(string nativeFunction) {
            // Reads the handle through the interface property, which returns the self field.
            IntPtr handle = ((INativeReference) this).Self;
            if (handle == IntPtr.Zero) {
                // The message names the native function, so one failed call can be told apart from
                // another.
                throw new ObjectDisposedException("PhysicsComponent", "Failed to call " + nativeFunction + ". PhysicsComponent is disposed.");
            }
            return handle;
        }

        protected void OnStart_private() {
            PhysicsComponent_OnStart_private(GetLiveHandle("PhysicsComponent_OnStart_private"));
        }

        public void UpdatePhysics(float dt) {
            PhysicsComponent_UpdatePhysics(GetLiveHandle("PhysicsComponent_UpdatePhysics"), dt);
        }

        public void UpdateVisualDebugger() {
            PhysicsComponent_UpdateVisualDebugger(GetLiveHandle("PhysicsComponent_UpdateVisualDebugger"));
        }

        protected unsafe void RegisterMaterial_private(int materialTypeId, Color colors) {
            IntPtr handle = GetLiveHandle("PhysicsComponent_RegisterMaterial_private");
            // colors is a by-value parameter copy on the stack, so its address is valid only
            // during this call.
            PhysicsComponent_RegisterMaterial_private(handle, materialTypeId, (IntPtr) (&colors));
        }

        protected void UnregisterMaterial_private(int materialTypeId) {
            PhysicsComponent_UnregisterMaterial_private(GetLiveHandle("PhysicsComponent_UnregisterMaterial_private"), materialTypeId);
        }

        public IntPtr GetWorld() {
            return PhysicsComponent_GetWorld(GetLiveHandle("PhysicsComponent_GetWorld"));
        }

        public IntPtr GetHeapAllocator() {
            return PhysicsComponent_GetHeapAllocator(GetLiveHandle("PhysicsComponent_GetHeapAllocator"));
        }

        /// <summary>
        /// layerBitsPerLayer points at layerCount ints, one mask row per layer, as
        /// ApplyCollisionMatrix arranges.
        /// </summary>
        protected void SetCollisionFilter_private(IntPtr layerBitsPerLayer, int layerCount) {
            PhysicsComponent_SetCollisionFilter_private(GetLiveHandle("PhysicsComponent_SetCollisionFilter_private"), layerBitsPerLayer, layerCount);
        }

        public int GetNewSystemGroup() {
            return PhysicsComponent_GetNewSystemGroup(GetLiveHandle("PhysicsComponent_GetNewSystemGroup"));
        }

        protected unsafe bool CollideClosestWithLine_private(Line3 line, int layerMask, IntPtr o_collisionPoint, IntPtr o_collisionNormal, IntPtr o_collisionMaterial, IntPtr o_collider) {
            IntPtr handle = GetLiveHandle("PhysicsComponent_CollideClosestWithLine_private");
            // The line is passed by the address of its parameter copy, and the output pointers
            // must point at writable memory, as the callers arrange with locals or pinned arrays.
            return PhysicsComponent_CollideClosestWithLine_private(handle, (IntPtr) (&line), layerMask, o_collisionPoint, o_collisionNormal, o_collisionMaterial, o_collider);
        }

        protected unsafe bool CollideAnyWithLine_private(Line3 line, int layerMask) {
            IntPtr handle = GetLiveHandle("PhysicsComponent_CollideAnyWithLine_private");
            return PhysicsComponent_CollideAnyWithLine_private(handle, (IntPtr) (&line), layerMask);
        }

        protected unsafe int CollideAllWithLine_private(Line3 line, int layerMask, IntPtr o_collisionPoint, IntPtr o_collisionNormal, IntPtr o_collisionMaterial, IntPtr o_collider, int maxSize) {
            IntPtr handle = GetLiveHandle("PhysicsComponent_CollideAllWithLine_private");
            // maxSize tells native code how many entries each output array holds.
            return PhysicsComponent_CollideAllWithLine_private(handle, (IntPtr) (&line), layerMask, o_collisionPoint, o_collisionNormal, o_collisionMaterial, o_collider, maxSize);
        }

        protected int CollideWithCollider_private(IntPtr collider, IntPtr o_collider, int maxSize) {
            return PhysicsComponent_CollideWithCollider_private(GetLiveHandle("PhysicsComponent_CollideWithCollider_private"), collider, o_collider, maxSize);
        }

        protected unsafe int CollideWithSphere_private(Vector3 center, float radius, int layer, IntPtr o_collider, int maxSize) {
            IntPtr handle = GetLiveHandle("PhysicsComponent_CollideWithSphere_private");
            return PhysicsComponent_CollideWithSphere_private(handle, (IntPtr) (&center), radius, layer, o_collider, maxSize);
        }

        protected unsafe bool CollideClosestWithCollider_private(IntPtr collider, Vector3 displacement, IntPtr o_collisionPoint, IntPtr o_collisionNormal, IntPtr o_collider) {
            IntPtr handle = GetLiveHandle("PhysicsComponent_CollideClosestWithCollider_private");
            return PhysicsComponent_CollideClosestWithCollider_private(handle, collider, (IntPtr) (&displacement), o_collisionPoint, o_collisionNormal, o_collider);
        }

        /// <summary>
        /// Every entry point lives in the nativeengine library and uses the C calling convention.
        /// All of them except the static ones take the handle as self.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void PhysicsComponent_Destruct(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr PhysicsComponent_Construct([MarshalAs(UnmanagedType.U1)] bool useMultithreading);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void PhysicsComponent_SystemQuit();

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void PhysicsComponent_ThreadInit();

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void PhysicsComponent_ThreadQuit();

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void PhysicsComponent_GarbageCollect();

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int PhysicsComponent_GetInternalMemoryUsage();

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void PhysicsComponent_OnStart_private(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void PhysicsComponent_UpdatePhysics(IntPtr self, float dt);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void PhysicsComponent_UpdateVisualDebugger(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void PhysicsComponent_RegisterMaterial_private(IntPtr self, int materialTypeId, IntPtr colors);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void PhysicsComponent_UnregisterMaterial_private(IntPtr self, int materialTypeId);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr PhysicsComponent_GetWorld(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr PhysicsComponent_GetHeapAllocator(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void PhysicsComponent_SetCollisionFilter_private(IntPtr self, IntPtr layerBitsPerLayer, int layerCount);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int PhysicsComponent_GetNewSystemGroup(IntPtr self);

        /// <summary>
        /// U1 reads the native bool result as a single byte.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool PhysicsComponent_CollideClosestWithLine_private(IntPtr self, IntPtr line, int layerMask, IntPtr o_collisionPoint, IntPtr o_collisionNormal, IntPtr o_collisionMaterial, IntPtr o_collider);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool PhysicsComponent_CollideAnyWithLine_private(IntPtr self, IntPtr line, int layerMask);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int PhysicsComponent_CollideAllWithLine_private(IntPtr self, IntPtr line, int layerMask, IntPtr o_collisionPoint, IntPtr o_collisionNormal, IntPtr o_collisionMaterial, IntPtr o_collider, int maxSize);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int PhysicsComponent_CollideWithCollider_private(IntPtr self, IntPtr collider, IntPtr o_collider, int maxSize);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int PhysicsComponent_CollideWithSphere_private(IntPtr self, IntPtr center, float radius, int layer, IntPtr o_collider, int maxSize);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool PhysicsComponent_CollideClosestWithCollider_private(IntPtr self, IntPtr collider, IntPtr displacement, IntPtr o_collisionPoint, IntPtr o_collisionNormal, IntPtr o_collider);
    }
}
