/*
 * Loads pre-baked static geometry batches and binds the scene's mesh components to segments inside
 * them through native engine calls. ReadBatchingFile parses the binary file named by
 * StaticGeoFilePath into the render layers and material slot count of each batch scene node, and
 * into the segment and batch handles of each mesh path. LoadBatches then turns those paths into
 * MeshComponents, fills every material slot, loads one layer file per batch scene node natively,
 * and hides segments whose mesh is missing, inactive or mismatched. The Reload flag drives Update,
 * which runs LoadBatches; OnActivate posts a reload and OnDeactivate clears everything.
 * BatchSceneNodes and Segments are static, so every instance shares them, and native code reads
 * them back through the BatchMaterial and SegmentCompile callbacks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Xml.Linq;

using Ixtarex.Aspects;
using Ixtarex.Util;
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
    /// <summary>
    /// The attribute registers the component under an editor menu path, and
    /// KeepInHeadlessMode(false) sets how it is treated in headless runs.
    /// </summary>
    [Component("Graphics/Batching/Static Batching", true)]
    [KeepInHeadlessMode(false)]
    public class StaticBatchingComponent : SceneNodeComponent, IBakeable, IFastAccess
    {
        List<Tuple<string, string>> BatchedColladaRoots;

        /// <summary>
        /// Signature of the native-to-managed callback that reports the segment handle compiled for
        /// one part of one mesh. Native code calls it through the delegate registered in the static
        /// constructor.
        /// </summary>
        public delegate void SegmentCompileCallback(int renderLayer, int meshIdx, int partIdx, int segmentHandle);

        /// <summary>
        /// Signature of the native-to-managed callback through which native code asks for the
        /// material of one batch slot. The answer is a native material handle, or IntPtr.Zero.
        /// </summary>
        public delegate IntPtr BatchMaterialCallback(int batchSceneNodeIdx, int batchIdx);

        Dictionary<MeshComponent, SegmentInfos> UnresolvedSegments = new Dictionary<MeshComponent, SegmentInfos>();

        /// <summary>
        /// Per-mesh record tying a MeshComponent to one batch scene node. Index i of both arrays
        /// describes part i of that mesh: SegmentHandles[i] is its segment in the batched geometry,
        /// and BatchHandles[i] is the batch slot whose material it uses.
        /// </summary>
        public class SegmentInfos
        {
            /// <summary>
            /// Used by the SegmentCompile callback, which fills the handles part by part. Both
            /// arrays start zeroed with one entry per mesh part.
            /// </summary>
            public SegmentInfos(int batchSceneNodeIdx, int segmentCount)
            {
                BatchSceneNodeIdx = batchSceneNodeIdx;
                SegmentHandles = new int[segmentCount];
                BatchHandles = new int[segmentCount];
            }

            /// <summary>
            /// Used when reading the batching file. The arrays are stored as given, not copied, and
            /// must have the same length.
            /// </summary>
            public SegmentInfos(int batchSceneNodeIdx, int[] segmentHandles, int[] batchHandles)
            {
                BatchSceneNodeIdx = batchSceneNodeIdx;
                SegmentHandles = segmentHandles;
                BatchHandles = batchHandles;
            }

            public int BatchSceneNodeIdx
            {
                get;
                private set;
            }

            public int[] SegmentHandles
            {
                get;
                private set;
            }

            public int[] BatchHandles
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Describes one batch scene node: the render layers it draws in and one material slot per
        /// batch. The slots start as nulls and CreateBatchMaterials fills them. Dispose releases
        /// every material that was filled and empties the list, so a disposed instance has zero
        /// batches.
        /// </summary>
        public class BatchSceneNodeInfos : IDisposable
        {
            public int[] RenderLayers;

            public List<Material> Batches;

            public BatchSceneNodeInfos(int[] renderLayers, int batchCount)
            {
                RenderLayers = renderLayers;
                // Enumerable.Repeat fills the list with batchCount nulls so slots can be assigned
                // by index. For example, batchCount 3 gives [null, null, null].
                Batches = new List<Material>(Enumerable.Repeat<Material>(null, batchCount));
            }

            public void Dispose()
            {
                foreach (Material material in Batches)
                {
                    if (material != null)
                        material.Dispose();
                }
                Batches.Clear();
            }
        }

        /// <summary>
        /// Shared by all instances, and indexed by the batchSceneNodeIdx values found in
        /// SegmentInfos and passed to native calls. ReadBatchingFile replaces the list, and
        /// Clear(true) disposes and empties it.
        /// </summary>
        private static List<BatchSceneNodeInfos> BatchSceneNodes;

        /// <summary>
        /// Maps each resolved MeshComponent to its segment data. LoadBatches fills it from the
        /// file, and SegmentCompile adds entries for meshes it has not yet seen.
        /// </summary>
        private static Dictionary<MeshComponent, SegmentInfos> Segments;

        /// <summary>
        /// OnPreUpdateBatches is exposed through fast-access token 3.
        /// </summary>
        public System.Action OnPreUpdateBatches;

        //called before any mesh is loaded (unloaded)
        public System.Action OnPreReloadBatch;

        //called after all meshes are loaded (post update)
        public System.Action OnPostReloadBatch;

        /// <summary>
        /// Returns null when the mesh has no batched segments. GetBatchMaterials relies on that to
        /// return an empty list.
        /// </summary>
        public SegmentInfos GetSegmentInfos(MeshComponent mc)
        {
            SegmentInfos infos = null;
            Segments.TryGetValue(mc, out infos);
            return infos;
        }

        /// <summary>
        /// Indexed by the meshIdx argument of SegmentCompile, so its order must match the mesh
        /// order native code uses.
        /// </summary>
        static List<MeshComponent> SegmentCompileMeshComponents;

        /// <summary>
        /// The attribute marks this static method as a target native code may call through the
        /// SegmentCompileCallback delegate.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(SegmentCompileCallback))]
        static void SegmentCompile(int batchSceneNodeIdx, int meshIdx, int partIdx, int segmentHandle)
        {
            // Looks up the mesh by native index. The first call for a mesh creates a SegmentInfos
            // sized to its part count, and each later call stores one part's handle. With 3 parts,
            // calls for partIdx 0, 1 and 2 fill SegmentHandles[0..2].
            MeshComponent mc = SegmentCompileMeshComponents[meshIdx];
            SegmentInfos info;
            if (!Segments.TryGetValue(mc, out info))
            {
                info = new SegmentInfos(batchSceneNodeIdx, mc.GetPartCount());
                Segments.Add(mc, info);
            }
            info.SegmentHandles[partIdx] = segmentHandle;
        }

        /// <summary>
        /// Kept in a static field so the delegate handed to native code stays reachable and is not
        /// collected while native code may still call it.
        /// </summary>
        static SegmentCompileCallback SegmentCompileCallbackDelegate = SegmentCompile;

        /// <summary>
        /// Called by native code when it needs the material of a batch slot.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(BatchMaterialCallback))]
        static IntPtr BatchMaterial(int batchSceneNodeIdx, int batchIdx)
        {
            // Returns IntPtr.Zero while no batch scene nodes are loaded. Otherwise both indices
            // must be in range, and the slot must already hold a material; this is the case after
            // CreateBatchMaterials has run.
            if (BatchSceneNodes.Any())
            {
                return BatchSceneNodes[batchSceneNodeIdx].Batches[batchIdx].Handle;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Kept static for the same reason as SegmentCompileCallbackDelegate.
        /// </summary>
        static BatchMaterialCallback BatchMaterialCallbackDelegate = BatchMaterial;

        /// <summary>
        /// Extension of the static geometry file. Layer files derive their names from it in
        /// LoadBatches.
        /// </summary>
        static readonly string Ext = "StaticGeo";

        /// <summary>
        /// With clearStaticGeoFile true, disposes every batch material and drops the batch scene
        /// node list. Passing false keeps a list that ReadBatchingFile has just filled. In both
        /// cases it empties Segments and clears the native batch scene nodes.
        /// </summary>
        private void Clear(bool clearStaticGeoFile = true)
        {
            if (clearStaticGeoFile)
            {
                foreach (BatchSceneNodeInfos infos in BatchSceneNodes)
                {
                    infos.Dispose();
                }
                BatchSceneNodes.Clear();
            }
            // The guard keeps ResetDriverBindings from being called when there are no bound
            // meshes.
            if (Segments.Any())
            {
                ResetDriverBindings(Segments.Keys);
                Segments.Clear();
            }
            ClearBatchSceneNodes_private();
        }

        string staticGeoFilePath = string.Empty;

        /// <summary>
        /// Exposed to the editor as a file picker that filters on the StaticGeo extension.
        /// </summary>
        [FileName("Static Geometry File", "*.StaticGeo")]
        public string StaticGeoFilePath
        {
            get
            {
                // A path that was set explicitly wins. Otherwise the baked data path for the
                // StaticGeo extension is used.
                if (!string.IsNullOrEmpty(staticGeoFilePath))
                    return staticGeoFilePath;
                else
                    return this.GetBakedDataPath(Ext);
            }
            // Setting the path reads the file at once and marks a reload. SkipReadBatchingFile is
            // set last, so the next LoadBatches neither reads the file again nor disposes the
            // batch scene nodes just read.
            set
            {
                staticGeoFilePath = value;
                Reload = true;
                ReadBatchingFile();
                SkipReadBatchingFile = true;
            }
        }

        /// <summary>
        /// When true, the next LoadBatches uses the data already read and resets the flag.
        /// </summary>
        private bool SkipReadBatchingFile { get; set; }

        /// <summary>
        /// Files whose first int differs from this value are rejected by ReadBatchingFile.
        /// </summary>
        static readonly int FileVersion = 3;

        /// <summary>
        /// When true, the next Update runs LoadBatches and clears the flag.
        /// </summary>
        private bool Reload { get; set; }

        public bool BatchSkinnedMesh { get; set; }

        /// <summary>
        /// Assigns through the property setter rather than the field, so the default file is read
        /// as soon as the component is created.
        /// </summary>
        protected override void OnCreate()
        {
            if (string.IsNullOrEmpty(staticGeoFilePath)) // Auto setup geo file path if not set in editor
                StaticGeoFilePath = this.GetBakedDataPath(Ext);
        }

        /// <summary>
        /// The reload is posted to the world context instead of run inline, so it happens later.
        /// The posted action skips itself if the game object has been disposed by then.
        /// </summary>
        public override void OnActivate()
        {
            if (Created)
            {
                this.World.Context.Post(x =>
                {
                    if (!GameObject.IsDisposed())
                    {
                        this.Reload = true;
                        this.Update();
                    }
                }, null);
            }
        }

        /// <summary>
        /// Only clears after creation, and drops both the batch materials and the native batch
        /// data.
        /// </summary>
        public override void OnDeactivate()
        {
            if (Created)
            {
                Clear(true);
            }
        }

        private bool useBaseFileName;

        public bool UseBaseFileName
	    {
            get
            {
                return (bool) useBaseFileName;
            }
            set
            {
                if(useBaseFileName != value)
                {
                    useBaseFileName = value;
                }
            }
	    }

        /// <summary>
        /// IsDirty is exposed read-only through fast-access token 15.
        /// </summary>
        public bool IsDirty
        {
            get { return false; }
        }

        [Verb]
        public void Bake()
        {
        }


        private int RenderingLayer
        {
            get;
            set;
        }

        private bool castShadow;

        /// <summary>
        /// The setter only calls native code when the value changes. LoadBatches also pushes
        /// castShadow after a load, because clearing rebuilds the native batches.
        /// </summary>
        public bool CastShadow
        {
            get
            {
                return (bool)castShadow;
            }
            set
            {
                if (castShadow != value)
                {
                    castShadow = value;
                    SetCastShadow_private(castShadow);
                }
            }
        }

        /// <summary>
        /// Scale (1,1) and offset (0,0), the texture coordinate transform that changes nothing.
        /// </summary>
        public static readonly Vector4 ScaleOffsetIdentity = new Vector4(1, 1, 0, 0);

        /// <summary>
        /// For each mesh, walks its materials with i as the material index and reads the
        /// TexCoord{unit}ScaleOffset parameter. Any value other than identity is pushed to the mesh
        /// for that index and recorded with its parameter. For example, unit 0 and a material value
        /// of (2,2,0.5,0) give mesh.SetTexCoordScaleOffset(i, 0, (2,2,0.5,0)) plus one entry in the
        /// returned list. Identity values and invalid parameters are left alone.
        /// </summary>
        private List<Tuple<IMaterialParameter, Vector4>> SetTexCoordScaleOffsets(IEnumerable<MeshComponent> meshComponents, int unit)
        {
            var previousValues = new List<Tuple<IMaterialParameter, Vector4>>();
            foreach (MeshComponent mesh in meshComponents)
            {
                int i = 0;
                foreach (Material material in mesh.Materials)
                {
                    var property = material.GetParameter(string.Format("TexCoord{0}ScaleOffset", unit));
                    if (property.IsValid)
                    {
                        Vector4 v = property.GetVector4();
                        if (v.X != 1 || v.Y != 1 || v.Z != 0 || v.W != 0)
                        {
                            mesh.SetTexCoordScaleOffset(i, 0, v);
                            previousValues.Add(new Tuple<IMaterialParameter, Vector4>(property, v));
                        }
                    }
                    i++;
                }
            }
            return previousValues;
        }

        /// <summary>
        /// Path separators accepted by FindComponent_Quick: backslash, slash and colon.
        /// </summary>
        public static readonly char[] seps = new char[] { '\\', '/', ':' };

        /// <summary>
        /// Resolves a stored path to a component. Every segment except the last names a child game
        /// object, walked down from the world root. The last segment is matched against the
        /// component names on the game object reached.
        /// </summary>
        private Component FindComponent_Quick(string path)
        {
            GameObject current = World.Root;
            // Example: "/Level/Rock01/Mesh" splits into ["", "Level", "Rock01", "Mesh"]. The empty
            // first entry is skipped, then Level and Rock01 are walked, and a component named Mesh
            // is searched for.
            var names = path.Split(seps);
            for (int i = 0, count = names.Length - 1; i < count; i++)
            {
                if (string.IsNullOrEmpty(names[i])) // Ignore null strings
                    continue;
                // A missing child at any depth makes the whole lookup return null, and the path is
                // then treated as a missing segment.
                current = current.GetChildByName(names[i], false);
                if (current == null)
                {
                    return null;
                }
            }
            foreach (Component c in current.Components)
            {
                if (c.Name == names.Last())
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Temporary table from ReadBatchingFile, keyed by component path. LoadBatches consumes it
        /// and sets it to null, so a null value means no file data is pending.
        /// </summary>
        private Dictionary<string, StaticBatchingComponent.SegmentInfos> SegmentInfosDict;


        /// <summary>
        /// Expected layout, all little-endian BinaryReader values: version int, resource file
        /// count, and a batched root count followed by two strings per root. Next come the batch
        /// scene node count, then for each node a render layer count, its layer ints and a batch
        /// count. Last is the segment count, then for each segment a path string, a batch scene
        /// node index, a handle count, that many segment handles and that many batch handles.
        /// </summary>
        private void ReadBatchingFile()
        {
            // A missing file leaves SegmentInfosDict and BatchSceneNodes untouched.
            if (GlfStream.Exists(StaticGeoFilePath))
            {
                using (var fileStream = AssetStream.OpenRead(StaticGeoFilePath, false))
                {
                    using (var memoryStream = fileStream.BufferStream())
                    {
                        if (memoryStream != null)
                        {
                            Stream stream = memoryStream;
                            // The table is created, and the batched collada registry cleared,
                            // before the version check. A file with the wrong version therefore
                            // leaves an empty table, and LoadBatches proceeds with no segments.
                            SegmentInfosDict = new Dictionary<string, SegmentInfos>();
                            ColladaFactory.ClearBatchedColladaDb();
                            using (BinaryReader reader = new BinaryReader(stream))
                            {
                                int version = reader.ReadInt32();
                                if (version != FileVersion)
                                {
                                    return;
                                }
                                int resFilesCount = reader.ReadInt32();
                                int batchedRootCount = reader.ReadInt32();
                                for (int i = 0; i < batchedRootCount; ++i)
                                {
                                    string expansionDir = reader.ReadString();
                                    // Only the last slash-separated part of the second string is
                                    // registered. For example, "models/rock.dae" registers
                                    // "rock.dae".
                                    string dae = reader.ReadString().Split('/').Last();
                                    ColladaFactory.AddBatchedColladaDb(dae);
                                }

                                int batchSceneNodeCount = reader.ReadInt32();
                                // BatchSceneNodes is replaced here without disposing the previous
                                // list, so callers that need the old materials released call
                                // Clear(true) first.
                                BatchSceneNodes = new List<BatchSceneNodeInfos>();
                                for (int sn = 0; sn < batchSceneNodeCount; ++sn)
                                {
                                    int renderLayerCount = reader.ReadInt32();
                                    int[] renderLayers = new int[renderLayerCount];
                                    for (int i = 0; i < renderLayerCount; ++i)
                                    {
                                        renderLayers[i] = reader.ReadInt32();
                                    }
                                    int batchCount = reader.ReadInt32();
                                    BatchSceneNodes.Add(new BatchSceneNodeInfos(renderLayers, batchCount));
                                }
                                int segmentCount = reader.ReadInt32();
                                for (int i = 0; i < segmentCount; ++i)
                                {
                                    string path = reader.ReadString();
                                    int batchSceneNodeIdx = reader.ReadInt32();

                                    int handleCount = reader.ReadInt32();
                                    int[] segmentHandles = new int[handleCount];
                                    for (int j = 0; j < handleCount; ++j)
                                    {
                                        segmentHandles[j] = reader.ReadInt32();
                                    }
                                    int[] batchHandles = new int[handleCount];
                                    for (int j = 0; j < handleCount; ++j)
                                    {
                                        batchHandles[j] = reader.ReadInt32();
                                    }
                                    // Dictionary.Add throws if the file lists the same path twice.
                                    SegmentInfosDict.Add(path, new SegmentInfos(batchSceneNodeIdx, segmentHandles, batchHandles));
                                }
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills every batch slot of every batch scene node with a material. First pass: for each
        /// mapped mesh, part i's batch slot gets a clone of the mesh's i-th material if that slot
        /// is still empty, so the first mesh to reach a slot decides its material. Second pass: any
        /// slot still empty gets a default purple color material. The count stops both passes as
        /// soon as every slot is filled.
        /// </summary>
        private void CreateBatchMaterials()
        {
            var totalBatchCount = 0;
            // Total of slots over all batch scene nodes. For example, nodes with 3 and 2 batches
            // give 5, and the method returns once 5 slots have been filled.
            BatchSceneNodes.ForEach(x => totalBatchCount += x.Batches.Count);
            var batchCount = 0;
            foreach (var s in Segments)
            {
                var batches = BatchSceneNodes[s.Value.BatchSceneNodeIdx].Batches;
                var partIdx = 0;
                foreach (var batchHandle in s.Value.BatchHandles)
                {
                    // Handles beyond the mesh's part count are skipped, because there is no source
                    // material for them.
                    if (batches[batchHandle] == null && partIdx < s.Key.GetPartCount())
                    {
                        Material clone = s.Key.Materials.ElementAt(partIdx).Clone(true);
                        // The clone's TexCoord0ScaleOffset is set to identity, so the batch does
                        // not take the scale and offset from the source material.
                        clone.GetParameter("TexCoord0ScaleOffset").SetValue(ScaleOffsetIdentity);
                        batches[batchHandle] = clone;
                        ++batchCount;
                        if (batchCount == totalBatchCount)
                            return;
                    }
                    ++partIdx;
                }
            }

            foreach (var batch in BatchSceneNodes)
            {
                for (int i = 0; i < batch.Batches.Count; i++)
                {
                    if (batch.Batches[i] == null)
                    {
                        // Purple color material for batches that no mapped mesh part supplied.
                        Material mat = Material.CreateDefault(DefaultMaterialType.Color);
                        (mat.GetParameter("color")).SetValue(Color.Purple);
                        batch.Batches[i] = mat;
                        ++batchCount;
                        if (batchCount == totalBatchCount)
                            return;
                    }
                }
            }
        }


        [Category("Batching")]
        public bool OptimizeBufferForSpace
        {
            get;
            set;
        }

        /// <summary>
        /// Exposed as a "Load" verb. Rebuilds all batching state: clear, read or reuse file data,
        /// resolve meshes, create materials, load layer files, validate and bind segments, then
        /// hide what could not be used. OnPostReloadBatch runs in a finally block, so it fires even
        /// on early return or exception. The mesh freeing after the try block only runs when the
        /// try body completes.
        /// </summary>
        [Verb("Load")]
        public void LoadBatches()
        {
            // Listeners run before any state is cleared.
            if (OnPreReloadBatch != null)
                OnPreReloadBatch();

            // Filled only when meshes are released at run time. The same array is reused after the
            // try block for FreeMeshes_private.
            IntPtr[] meshPtrs = null;

            try
            {

                // When the setter has just read the file, Clear(false) keeps the batch scene nodes
                // it built.
                Clear(!SkipReadBatchingFile); // Clear but don't touch the static geo
                if (!SkipReadBatchingFile)
                {
                    ReadBatchingFile();
                }
                else
                {
                    SkipReadBatchingFile = false;
                }

                // No file data means nothing to load. The method returns here after the finally
                // callback.
                if (SegmentInfosDict == null)
                    return;

                // Collects segments whose mesh cannot be used. All of them are hidden near the end
                // of the load.
                var missingSegments = new List<SegmentInfos>();
                foreach (var entry in SegmentInfosDict)
                {
                    // The as-cast turns non-mesh components into null, so they go to
                    // missingSegments like unresolved paths.
                    Component c = FindComponent_Quick(entry.Key) as MeshComponent;
                    if (c != null && c is MeshComponent)
                    {
                        // Dictionary.Add throws if two paths resolve to the same component.
                        Segments.Add(c as MeshComponent, entry.Value);
                    }
                    else
                    {
                        missingSegments.Add(entry.Value);
                    }
                }

                // Needs both Segments and BatchSceneNodes filled, which is why it comes after path
                // resolution.
                CreateBatchMaterials();

                // Allow the editor or batching at run time to read all the needed information in the meshes
                if (!UseRunTimeTransformSceneNode && !MainLoop.IsEditor)
                {
                    // Native pointers of every mapped mesh. The array is pinned only for the
                    // duration of the native call, so its address stays fixed while native code
                    // reads it.
                    meshPtrs = Segments.Keys.Select(m => m.Self).ToArray();
                    var pinnedMeshPtrs = GCHandle.Alloc(meshPtrs, GCHandleType.Pinned);
                    IntPtr meshPtrsPtr = pinnedMeshPtrs.AddrOfPinnedObject();
                    FreeMeshBuffers_private(meshPtrsPtr, meshPtrs.Length);
                    pinnedMeshPtrs.Free();
                }

                var path = StaticGeoFilePath;
                var i2 = 0;
                foreach (var i in BatchSceneNodes)
                {
                    // Derives one file per batch scene node. For example, "Levels/A.StaticGeo"
                    // with node 0 gives "Levels/A.StaticGeo.Layer0", and node 1 gives
                    // "Levels/A.StaticGeo.Layer1".
                    var p = System.IO.Path.ChangeExtension(path, string.Format("{0}.Layer{1}", Ext, i2));
                    // The render layer array is pinned for the native call, and the finally block
                    // unpins it even if the call throws.
                    var renderLayers = GCHandle.Alloc(i.RenderLayers, GCHandleType.Pinned);
                    IntPtr renderLayersPtr = renderLayers.AddrOfPinnedObject();
                    try
                    {
                        if (!LoadBatchSceneNode_private(p, i2, renderLayersPtr, i.RenderLayers.Length, OptimizeBufferForSpace))
                        {
                            // A failed layer load drops all batching state, including the batch
                            // materials, and returns without binding any mesh.
                            Clear();
                            return; // Could not read file !
                        }
                    }
                    finally
                    {
                        renderLayers.Free();
                    }
                    ++i2;
                }

                // If the scene nodes cannot be batched due to miss matching vertex count,
                // remove them from the batched component.
                bool runTimeSoftwareTransformUpdate = MainLoop.IsEditor || UseRunTimeTransformSceneNode;
                // In the editor or with run-time transforms, every part's original vertex count
                // must equal its segment's vertex count. For example, a part with 120 vertices
                // against a segment holding 96 drops that whole mesh from Segments and hides its
                // segments.
                if (runTimeSoftwareTransformUpdate)
                {
                    // Removals are collected and applied after the loop, because a Dictionary
                    // cannot be changed while it is enumerated.
                    var toRemove = new List<MeshComponent>();
                    foreach (var p in Segments)
                    {
                        var success = true;
                        int partIdx = 0;
                        foreach (var handle in p.Value.SegmentHandles)
                        {
                            var originalCount = p.Key.GetVertexCount(partIdx++);
                            var newCount = GetSegmentVertexCount_private(p.Value.BatchSceneNodeIdx, handle);
                            if (originalCount != newCount)
                            {
                                success = false;
                                break;
                            }
                        }
                        if (!success)
                        {
                            toRemove.Add(p.Key);
                            missingSegments.Add(p.Value);
                        }
                        else
                        {
                            // Only meshes that passed the check get driver bindings.
                            SetDriverBindings(p.Key, p.Value);
                        }
                    }
                    toRemove.ForEach(x => Segments.Remove(x));
                    // Runs after the removals, so only meshes that stayed batched get their scale
                    // and offset pushed.
                    SetTexCoordScaleOffsets(Segments.Keys, 0);
                }
                else
                {
                    foreach (var s in Segments)
                    {
                        // Without run-time transforms, segments of inactive meshes are hidden, but
                        // the meshes stay in Segments.
                        if (!s.Key.Active)
                        {
                            missingSegments.Add(s.Value);
                        }
                    }
                }

                // For each mesh, passes the mesh's native pointer, the batch mesh of its node and
                // its pinned segment handles to the visibility manager. The handles stay pinned
                // only for that call.
                if (World.VisibilityManager != null)
                {
                    foreach (var mw in Segments)
                    {
                        var pinnedHandles = GCHandle.Alloc(mw.Value.SegmentHandles, GCHandleType.Pinned);
                        IntPtr handlesPtr = pinnedHandles.AddrOfPinnedObject();
                        World.VisibilityManager.SetPvsHandles(mw.Key.Self, GetBatchMesh_private(mw.Value.BatchSceneNodeIdx), (IntPtr)handlesPtr, mw.Value.SegmentHandles.Length);
                        pinnedHandles.Free();
                    }
                }
                // Hides segments of unresolved, rejected and inactive meshes.
                missingSegments.ForEach(x => SetSegmentsVisibility(x, false));
                // Re-applies the stored shadow setting to the freshly loaded native batches.
                SetCastShadow_private(castShadow);
                // Marks the file data as consumed, so the next load reads the file again unless
                // the path setter has refilled it.
                SegmentInfosDict = null;
            }
            finally
            {
                //called after batching is done
                if (OnPostReloadBatch != null)
                    OnPostReloadBatch();
            }

            // Outside the editor, either the original meshes are freed and their material caches
            // cleared, or, with run-time transforms, missing vertex streams are copied per mesh.
            if (!MainLoop.IsEditor)
            {
                if (!UseRunTimeTransformSceneNode)
                {
                    // Relies on meshPtrs filled earlier under the same
                    // UseRunTimeTransformSceneNode and IsEditor conditions.
                    var pinnedMeshPtrs = GCHandle.Alloc(meshPtrs, GCHandleType.Pinned);
                    IntPtr meshPtrsPtr = pinnedMeshPtrs.AddrOfPinnedObject();

                    FreeMeshes_private(meshPtrsPtr, meshPtrs.Length);
                    pinnedMeshPtrs.Free();
                    Segments.ForEach(x => x.Key.ClearMaterialCache(true));
                }
                else
                {
                    Segments.ForEach(x => CopyMissingVertexStreams(x.Key, x.Value));
                }
            }
        }

        /// <summary>
        /// Returns 4 bytes per vertex color of the given batch scene node. For example, 1000 colors
        /// give a 4000-byte array, pinned while native code fills it.
        /// </summary>
        public byte[] GetAllVertexColors(int idx)
        {
            var data = new byte[GetVertexColorsCount_private(idx) * 4];
            using (PinnedPointer dPtr = new PinnedPointer(data))
            {
                GetVertexColors_private(idx, (IntPtr)dPtr);
            }
            return data;
        }

        /// <summary>
        /// Hands the pinned colors array to native code for the given batch scene node. The array
        /// should be laid out like the result of GetAllVertexColors.
        /// </summary>
        public void SetAllVertexColors(int idx, byte[] colors)
        {
            var length = GetVertexColorsCount_private(idx);
            using (PinnedPointer dPtr = new PinnedPointer(colors))
            {
                SetVertexColors_private(idx, (IntPtr)dPtr);
            }
        }

        public int GetBatchSceneNodesCount()
        {
            return BatchSceneNodes.Count;
        }

        /// <summary>
        /// Applies one visibility value to every segment of one mesh record in its batch scene
        /// node.
        /// </summary>
        private void SetSegmentsVisibility(SegmentInfos infos, bool visible)
        {
            foreach (var segmentHandle in infos.SegmentHandles)
            {
                SetSegmentVisibility(infos.BatchSceneNodeIdx, segmentHandle, visible);
            }
        }

        /// <summary>
        /// Returns false, and changes nothing, when the mesh is not batched.
        /// </summary>
        private bool SetSegmentsVisibility(MeshComponent mc, bool visible)
        {
            SegmentInfos infos;
            if (Segments.TryGetValue(mc, out infos))
            {
                SetSegmentsVisibility(infos, visible);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shows or hides the original mesh scene nodes of the active batched meshes only. The
        /// native call is skipped when there are none.
        /// </summary>
        private void SetMeshSceneNodesVisibility(bool visible)
        {
            var meshPtrs = Segments.Keys.Where(x => x.Active).Select(m => m.Self).ToArray();
            if (meshPtrs.Length > 0)
            {
                var pinnedMeshPtrs = GCHandle.Alloc(meshPtrs, GCHandleType.Pinned);
                IntPtr meshPtrsPtr = pinnedMeshPtrs.AddrOfPinnedObject();

                // Show or hide origin mesh scene nodes
                SetMeshSceneNodesVisibility_private(meshPtrsPtr, meshPtrs.Length, visible);
                pinnedMeshPtrs.Free();
            }
        }

        /// <summary>
        /// Binds a mesh's native node to its segments so their world transforms can follow it. It
        /// only acts in the editor or with run-time transforms. The handles array is pinned only
        /// for the call.
        /// </summary>
        private void SetDriverBindings(MeshComponent meshComponent, SegmentInfos infos)
        {
            // Editor AND rendering mode must have world transform updated each frame currently
            if (MainLoop.IsEditor || (this.UseRunTimeTransformSceneNode))
            {
                var segmentHandlesPtr = GCHandle.Alloc(infos.SegmentHandles, GCHandleType.Pinned);

                IntPtr hndPtr = segmentHandlesPtr.AddrOfPinnedObject();
                SetDriverBindings(meshComponent.Self, infos.BatchSceneNodeIdx, hndPtr);
                segmentHandlesPtr.Free();
            }
        }

        private void ResetDriverBindings(IEnumerable<MeshComponent> meshComponents)
        {
        }
        /// <summary>
        /// Only acts with run-time transforms, and passes the mesh's pinned segment handles to the
        /// native copy.
        /// </summary>
        private void CopyMissingVertexStreams(MeshComponent meshComponent, SegmentInfos infos)
        {
            if (this.UseRunTimeTransformSceneNode)
            {
                var segmentHandlesPtr = GCHandle.Alloc(infos.SegmentHandles, GCHandleType.Pinned);

                IntPtr hndPtr = segmentHandlesPtr.AddrOfPinnedObject();
                CopyMissingVertexStreams(meshComponent.Self, infos.BatchSceneNodeIdx, hndPtr);
                segmentHandlesPtr.Free();
            }
        }
        /// <summary>
        /// Meshes that are not batched are skipped. For batched ones, each material's
        /// TexCoord0ScaleOffset is reset to identity before native code updates the segment
        /// materials from the mesh.
        /// </summary>
        public void UpdateSegmentsMaterial(IEnumerable<MeshComponent> meshComponents)
        {
            foreach (var mc in meshComponents)
            {
                SegmentInfos infos;
                if (Segments.TryGetValue(mc, out infos))
                {
                    foreach (var material in mc.Materials)
                    {
                        var texCoordScaleOffset = material.GetParameter("TexCoord0ScaleOffset");
                        if (texCoordScaleOffset.IsValid)
                        {
                            texCoordScaleOffset.SetValue(StaticBatchingComponent.ScaleOffsetIdentity);
                        }
                    }
                    var segmentHandlesPtr = GCHandle.Alloc(infos.SegmentHandles, GCHandleType.Pinned);
                    IntPtr hndPtr = segmentHandlesPtr.AddrOfPinnedObject();
                    UpdateSegmentsMaterial(mc.Self, infos.BatchSceneNodeIdx, hndPtr);
                    segmentHandlesPtr.Free();
                }
            }
        }

        /// <summary>
        /// Returns one material per segment of the mesh, in segment order, or an empty list for a
        /// mesh that is not batched.
        /// </summary>
        public unsafe List<Material> GetBatchMaterials(MeshComponent mesh)
        {
            var materials = new List<Material>();
            StaticBatchingComponent.SegmentInfos infos = GetSegmentInfos(mesh);
            if (infos != null)
            {
                var batchSceneNodeIdx = infos.BatchSceneNodeIdx;
                foreach (var segmentHandle in infos.SegmentHandles)
                {
                    var ptr = new IntPtr();
                    var ptr2 = new IntPtr();
                    // Native code writes the material and attribute map pointers into the two
                    // locals through their addresses, and only the material pointer is kept. The
                    // second argument of FromHandle is false.
                    World.StaticBatchingComponent.GetBatchMaterial(batchSceneNodeIdx, segmentHandle, (IntPtr)(&ptr), (IntPtr)(&ptr2));
                    materials.Add(Material.FromHandle(ptr, false));
                }
            }
            return materials;
        }

        /// <summary>
        /// Reload is cleared only after LoadBatches returns. An exception leaves it set, so the
        /// next Update tries again.
        /// </summary>
        private void Update()
        {
            if (Reload)
            {
                LoadBatches();
                Reload = false;
            }
        }

        /// <summary>
        /// In the editor, reloads are driven by the editor update tick.
        /// </summary>
        public override void OnEditorUpdate()
        {
            Update();
        }

        /// <summary>
        /// Public hook holding a filter over game object sequences; it starts as strip, which
        /// returns its input unchanged.
        /// </summary>
        public static Func<IEnumerable<GameObject>, IEnumerable<GameObject>> stripFunction = new Func<IEnumerable<GameObject>, IEnumerable<GameObject>>(StaticBatchingComponent.strip);

        public static IEnumerable<GameObject> strip(IEnumerable<GameObject> m)
        {
            return m;
        }

        /// <summary>
        /// Always empty, so this component contributes no bounds of its own.
        /// </summary>
        public override AxisBox3 WorldBoundingBox
        {
            get
            {
                return AxisBox3.Empty;
            }
        }
        /// <summary>
        /// Runs once per process: registers both native callbacks and creates the shared
        /// collections that every instance uses.
        /// </summary>
        static StaticBatchingComponent()
        {
            SetSegmentCompileCallback(SegmentCompileCallbackDelegate);

            SetBatchMaterialCallback(BatchMaterialCallbackDelegate);

            BatchSceneNodes = new List<BatchSceneNodeInfos>();
            Segments = new Dictionary<MeshComponent, SegmentInfos>();
        }

        //////////////////////////////
        // AUTO GENERATED FROM HERE //
        //////////////////////////////

        //// Non-abstract init should use this constructor
        public StaticBatchingComponent() : this(IntPtr.Zero)
        {
        }

        /// <summary>
        /// Reload starts true, so the first Update loads batches. The native-backed flags are set
        /// through their properties.
        /// </summary>
        public StaticBatchingComponent(IntPtr sceneNode) : base(sceneNode)
        {
            this.Reload = true;

            this.BatchInactiveMesh = false;

            this.BatchSkinnedMesh = false;

            this.UseRunTimeTransformSceneNode = false;

            this.SkipReadBatchingFile = false;
        }

        protected override void ConstructNative()
        {
            // Creates the native counterpart and binds it as this component's Self.
            InitSelf(StaticBatchingComponent_Construct(), true);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_Construct", CallingConvention = CallingConvention.Cdecl)]

        private static extern IntPtr StaticBatchingComponent_Construct();

        override protected void OnDestroy()
        {
        }

        /// <summary>
        /// Each wrapper below reads Self once and throws ObjectDisposedException when the native
        /// object is gone, instead of passing a null handle to native code.
        /// </summary>
        protected void ClearBatchSceneNodes_private()
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_ClearBatchSceneNodes_private. StaticBatchingComponent is disposed.");
            StaticBatchingComponent_ClearBatchSceneNodes_private(self);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_ClearBatchSceneNodes_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_ClearBatchSceneNodes_private(global::System.IntPtr self);

        protected void BakeBatchSceneNode_private(string archivePath, int batchSceneNodeIdx, IntPtr meshComponents, int count, IntPtr quantizationTypes, int batchSeparationConfig)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_BakeBatchSceneNode_private. StaticBatchingComponent is disposed.");
            StaticBatchingComponent_BakeBatchSceneNode_private(self, archivePath, batchSceneNodeIdx, meshComponents, count, quantizationTypes, batchSeparationConfig);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_BakeBatchSceneNode_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_BakeBatchSceneNode_private(global::System.IntPtr self, string archivePath, int batchSceneNodeIdx, global::System.IntPtr meshComponents, int count, global::System.IntPtr quantizationTypes, int batchSeparationConfig);

        /// <summary>
        /// Returns false when the layer file cannot be loaded. LoadBatches then clears everything.
        /// </summary>
        protected bool LoadBatchSceneNode_private(string archivePath, int batchSceneNodeIdx, IntPtr renderLayers, int renderLayerCount, [MarshalAs(UnmanagedType.I1)] bool optimizeBufferForSpace)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_LoadBatchSceneNode_private. StaticBatchingComponent is disposed.");
            return StaticBatchingComponent_LoadBatchSceneNode_private(self, archivePath, batchSceneNodeIdx, renderLayers, renderLayerCount, optimizeBufferForSpace);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_LoadBatchSceneNode_private", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool StaticBatchingComponent_LoadBatchSceneNode_private(global::System.IntPtr self, string archivePath, int batchSceneNodeIdx, global::System.IntPtr renderLayers, int renderLayerCount, [MarshalAs(UnmanagedType.I1)] bool optimizeBufferForSpace);

        /// <summary>
        /// Shows or hides one segment of one batch scene node.
        /// </summary>
        public void SetSegmentVisibility(int batchSceneNodeIdx, int segmentHandle, [MarshalAs(UnmanagedType.I1)] bool visible)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_SetSegmentVisibility. StaticBatchingComponent is disposed.");
            StaticBatchingComponent_SetSegmentVisibility(self, batchSceneNodeIdx, segmentHandle, visible);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_SetSegmentVisibility", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_SetSegmentVisibility(global::System.IntPtr self, int batchSceneNodeIdx, int segmentHandle, [MarshalAs(UnmanagedType.I1)] bool visible);

        public void SetSegmentMaterial(int batchSceneNodeIdx, int segmentHandle, IntPtr materialPtr, IntPtr attributeMapPtr)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_SetSegmentMaterial. StaticBatchingComponent is disposed.");
            StaticBatchingComponent_SetSegmentMaterial(self, batchSceneNodeIdx, segmentHandle, materialPtr, attributeMapPtr);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_SetSegmentMaterial", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_SetSegmentMaterial(global::System.IntPtr self, int batchSceneNodeIdx, int segmentHandle, global::System.IntPtr materialPtr, global::System.IntPtr attributeMapPtr);

        /// <summary>
        /// Used by LoadBatches to compare each segment against the original part's vertex count.
        /// </summary>
        protected int GetSegmentVertexCount_private(int batchSceneNodeIdx, int segmentHandle)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_GetSegmentVertexCount_private. StaticBatchingComponent is disposed.");
            return StaticBatchingComponent_GetSegmentVertexCount_private(self, batchSceneNodeIdx, segmentHandle);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_GetSegmentVertexCount_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern int StaticBatchingComponent_GetSegmentVertexCount_private(global::System.IntPtr self, int batchSceneNodeIdx, int segmentHandle);

        public int GetSegmentBatch(int batchSceneNodeIdx, int segment)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_GetSegmentBatch. StaticBatchingComponent is disposed.");
            return StaticBatchingComponent_GetSegmentBatch(self, batchSceneNodeIdx, segment);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_GetSegmentBatch", CallingConvention = CallingConvention.Cdecl)]
        private static extern int StaticBatchingComponent_GetSegmentBatch(global::System.IntPtr self, int batchSceneNodeIdx, int segment);

        /// <summary>
        /// Writes the material and attribute map pointers through the two caller-supplied
        /// addresses.
        /// </summary>
        public void GetBatchMaterial(int batchSceneNodeIdx, int segment, IntPtr material, IntPtr attributeMap)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_GetBatchMaterial. StaticBatchingComponent is disposed.");
            StaticBatchingComponent_GetBatchMaterial(self, batchSceneNodeIdx, segment, material, attributeMap);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_GetBatchMaterial", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_GetBatchMaterial(global::System.IntPtr self, int batchSceneNodeIdx, int segment, global::System.IntPtr material, global::System.IntPtr attributeMap);

        public int GetBatchCount(int batchSceneNodeIdx)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_GetBatchCount. StaticBatchingComponent is disposed.");
            return StaticBatchingComponent_GetBatchCount(self, batchSceneNodeIdx);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_GetBatchCount", CallingConvention = CallingConvention.Cdecl)]
        private static extern int StaticBatchingComponent_GetBatchCount(global::System.IntPtr self, int batchSceneNodeIdx);

        protected void SetMeshSceneNodeVisibility_private(IntPtr meshComponentPtr, [MarshalAs(UnmanagedType.I1)] bool visible)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_SetMeshSceneNodeVisibility_private. StaticBatchingComponent is disposed.");
            StaticBatchingComponent_SetMeshSceneNodeVisibility_private(self, meshComponentPtr, visible);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_SetMeshSceneNodeVisibility_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_SetMeshSceneNodeVisibility_private(global::System.IntPtr self, global::System.IntPtr meshComponentPtr, [MarshalAs(UnmanagedType.I1)] bool visible);

        /// <summary>
        /// meshComponents points to a pinned array of count native mesh pointers.
        /// </summary>
        protected void SetMeshSceneNodesVisibility_private(IntPtr meshComponents, int count, [MarshalAs(UnmanagedType.I1)] bool visible)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_SetMeshSceneNodesVisibility_private. StaticBatchingComponent is disposed.");
            StaticBatchingComponent_SetMeshSceneNodesVisibility_private(self, meshComponents, count, visible);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_SetMeshSceneNodesVisibility_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_SetMeshSceneNodesVisibility_private(global::System.IntPtr self, global::System.IntPtr meshComponents, int count, [MarshalAs(UnmanagedType.I1)] bool visible);

        /// <summary>
        /// segmentHandles points to the mesh's pinned handle array, one entry per part.
        /// </summary>
        public void SetDriverBindings(IntPtr meshComponentPtr, int batchSceneNodeIdx, IntPtr segmentHandles)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_SetDriverBindings. StaticBatchingComponent is disposed.");
            StaticBatchingComponent_SetDriverBindings(self, meshComponentPtr, batchSceneNodeIdx, segmentHandles);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_SetDriverBindings", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_SetDriverBindings(global::System.IntPtr self, global::System.IntPtr meshComponentPtr, int batchSceneNodeIdx, global::System.IntPtr segmentHandles);

        public void ResetDriverBindings(IntPtr meshComponentPtrs, int count)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_ResetDriverBindings. StaticBatchingComponent is disposed.");
            StaticBatchingComponent_ResetDriverBindings(self, meshComponentPtrs, count);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_ResetDriverBindings", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_ResetDriverBindings(global::System.IntPtr self, global::System.IntPtr meshComponentPtrs, int count);

        public bool IsLoadingCompleted()
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_IsLoadingCompleted. StaticBatchingComponent is disposed.");
            return StaticBatchingComponent_IsLoadingCompleted(self);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_IsLoadingCompleted", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool StaticBatchingComponent_IsLoadingCompleted(global::System.IntPtr self);

        public void SetTintBatches([MarshalAs(UnmanagedType.I1)] bool tintBatches)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_SetTintBatches. StaticBatchingComponent is disposed.");
            StaticBatchingComponent_SetTintBatches(self, tintBatches);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_SetTintBatches", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_SetTintBatches(global::System.IntPtr self, [MarshalAs(UnmanagedType.I1)] bool tintBatches);

        /// <summary>
        /// Called before the layer files load, with a pinned array of every batched mesh pointer.
        /// </summary>
        protected void FreeMeshBuffers_private(IntPtr meshComponentPtrs, int count)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_FreeMeshBuffers_private. StaticBatchingComponent is disposed.");
            StaticBatchingComponent_FreeMeshBuffers_private(self, meshComponentPtrs, count);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_FreeMeshBuffers_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_FreeMeshBuffers_private(global::System.IntPtr self, global::System.IntPtr meshComponentPtrs, int count);

        /// <summary>
        /// Called after loading, outside the editor and without run-time transforms.
        /// </summary>
        protected void FreeMeshes_private(IntPtr meshComponentPtrs, int count)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_FreeMeshes_private. StaticBatchingComponent is disposed.");
            StaticBatchingComponent_FreeMeshes_private(self, meshComponentPtrs, count);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_FreeMeshes_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_FreeMeshes_private(global::System.IntPtr self, global::System.IntPtr meshComponentPtrs, int count);

        /// <summary>
        /// Returns the native batch mesh of a node. LoadBatches passes it to the visibility
        /// manager.
        /// </summary>
        protected IntPtr GetBatchMesh_private(int batchSceneNodeIdx)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_GetBatchMesh_private. StaticBatchingComponent is disposed.");
            return StaticBatchingComponent_GetBatchMesh_private(self, batchSceneNodeIdx);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_GetBatchMesh_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern global::System.IntPtr StaticBatchingComponent_GetBatchMesh_private(global::System.IntPtr self, int batchSceneNodeIdx);

        public void UpdateSegmentsMaterial(IntPtr meshComponentPtr, int batchSceneNodeIdx, IntPtr segmentHandles)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_UpdateSegmentsMaterial. StaticBatchingComponent is disposed.");
            StaticBatchingComponent_UpdateSegmentsMaterial(self, meshComponentPtr, batchSceneNodeIdx, segmentHandles);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_UpdateSegmentsMaterial", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_UpdateSegmentsMaterial(global::System.IntPtr self, global::System.IntPtr meshComponentPtr, int batchSceneNodeIdx, global::System.IntPtr segmentHandles);

        /// <summary>
        /// CastShadow and LoadBatches both route the shadow flag through here.
        /// </summary>
        protected void SetCastShadow_private([MarshalAs(UnmanagedType.I1)] bool castShadow)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_SetCastShadow_private. StaticBatchingComponent is disposed.");
            StaticBatchingComponent_SetCastShadow_private(self, castShadow);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_SetCastShadow_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_SetCastShadow_private(global::System.IntPtr self, [MarshalAs(UnmanagedType.I1)] bool castShadow);

        public void SetTechniqueModifierEnable([MarshalAs(UnmanagedType.LPStr)] string techniqueModifier, [MarshalAs(UnmanagedType.I1)] bool enable)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_SetTechniqueModifierEnable. StaticBatchingComponent is disposed.");
            StaticBatchingComponent_SetTechniqueModifierEnable(self, techniqueModifier, enable);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_SetTechniqueModifierEnable", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_SetTechniqueModifierEnable(global::System.IntPtr self, string techniqueModifier, [MarshalAs(UnmanagedType.I1)] bool enable);

        /// <summary>
        /// Called from the static constructor with a delegate kept in a static field.
        /// </summary>
        public static void SetSegmentCompileCallback(StaticBatchingComponent.SegmentCompileCallback segmentCompile)
        {
            StaticBatchingComponent_SetSegmentCompileCallback(segmentCompile);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_SetSegmentCompileCallback", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_SetSegmentCompileCallback(StaticBatchingComponent.SegmentCompileCallback segmentCompile);

        /// <summary>
        /// Called from the static constructor, so native code can ask for batch materials.
        /// </summary>
        public static void SetBatchMaterialCallback(StaticBatchingComponent.BatchMaterialCallback getMaterial)
        {
            StaticBatchingComponent_SetBatchMaterialCallback(getMaterial);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_SetBatchMaterialCallback", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_SetBatchMaterialCallback(StaticBatchingComponent.BatchMaterialCallback getMaterial);

        /// <summary>
        /// Native accessors behind UseRunTimeTransformSceneNode, BatchInactiveMesh and the two
        /// static run-time transform settings.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_GetUseRunTimeTransformSceneNode", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool StaticBatchingComponent_GetUseRunTimeTransformSceneNode(global::System.IntPtr self);

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_SetUseRunTimeTransformSceneNode", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_SetUseRunTimeTransformSceneNode(global::System.IntPtr self, [MarshalAs(UnmanagedType.I1)] bool useRunTimeTransformSceneNode);

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_GetIsRunTimeSoftwareTransformSceneNodeMultiThread", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool StaticBatchingComponent_GetIsRunTimeSoftwareTransformSceneNodeMultiThread();

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_SetIsRunTimeSoftwareTransformSceneNodeMultiThread", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_SetIsRunTimeSoftwareTransformSceneNodeMultiThread([MarshalAs(UnmanagedType.I1)] bool isRunTimeSoftwareTransformSceneNodeMultiThread);

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_GetRunTimeSoftwareTransformSceneNodeMultiThreadMultiBufferCount", CallingConvention = CallingConvention.Cdecl)]
        private static extern int StaticBatchingComponent_GetRunTimeSoftwareTransformSceneNodeMultiThreadMultiBufferCount();

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_SetRunTimeSoftwareTransformSceneNodeMultiThreadMultiBufferCount", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_SetRunTimeSoftwareTransformSceneNodeMultiThreadMultiBufferCount(int count);

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_GetBatchInactiveMesh", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool StaticBatchingComponent_GetBatchInactiveMesh(global::System.IntPtr self);

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_SetBatchInactiveMesh", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_SetBatchInactiveMesh(global::System.IntPtr self, [MarshalAs(UnmanagedType.I1)] bool batchInactiveMesh);

        /// <summary>
        /// Number of vertex colors in a batch scene node. GetAllVertexColors multiplies it by 4 to
        /// size its buffer.
        /// </summary>
        protected int GetVertexColorsCount_private(int batchSceneNodeIdx)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_GetVertexColorsCount_private. StaticBatchingComponent is disposed.");
            return StaticBatchingComponent_GetVertexColorsCount_private(self, batchSceneNodeIdx);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_GetVertexColorsCount_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern int StaticBatchingComponent_GetVertexColorsCount_private(global::System.IntPtr self, int batchSceneNodeIdx);

        protected void GetVertexColors_private(int batchSceneNodeIdx, IntPtr data)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_GetVertexColors_private. StaticBatchingComponent is disposed.");
            StaticBatchingComponent_GetVertexColors_private(self, batchSceneNodeIdx, data);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_GetVertexColors_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_GetVertexColors_private(global::System.IntPtr self, int batchSceneNodeIdx, global::System.IntPtr data);

        protected void SetVertexColors_private(int batchSceneNodeIdx, IntPtr data)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_SetVertexColors_private. StaticBatchingComponent is disposed.");
            StaticBatchingComponent_SetVertexColors_private(self, batchSceneNodeIdx, data);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_SetVertexColors_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_SetVertexColors_private(global::System.IntPtr self, int batchSceneNodeIdx, global::System.IntPtr data);

        /// <summary>
        /// Native copy for one mesh's segments. The private overload supplies pinned handles.
        /// </summary>
        public void CopyMissingVertexStreams(IntPtr meshComponentPtr, int batchSceneNodeIdx, IntPtr segmentHandles)
        {
            IntPtr self = Self;
            if (self == IntPtr.Zero) throw new ObjectDisposedException("StaticBatchingComponent", "Failed to call StaticBatchingComponent_CopyMissingVertexStreams. StaticBatchingComponent is disposed.");
            StaticBatchingComponent_CopyMissingVertexStreams(self, meshComponentPtr, batchSceneNodeIdx, segmentHandles);
        }

        [DllImport("nativeengine", EntryPoint = "StaticBatchingComponent_CopyMissingVertexStreams", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StaticBatchingComponent_CopyMissingVertexStreams(global::System.IntPtr self, global::System.IntPtr meshComponentPtr, int batchSceneNodeIdx, global::System.IntPtr segmentHandles);

        /// <summary>
        /// Static and passed straight to native code, so it is one global setting rather than a
        /// per-instance one.
        /// </summary>
        public static int RunTimeSoftwareTransformSceneNodeMultiThreadMultiBufferCount
        {
            get
            {
                return StaticBatchingComponent_GetRunTimeSoftwareTransformSceneNodeMultiThreadMultiBufferCount();
            }
            set
            {
                StaticBatchingComponent_SetRunTimeSoftwareTransformSceneNodeMultiThreadMultiBufferCount(value);
            }
        }

        /// <summary>
        /// No managed field backs this; every get and set goes to native code through Self.
        /// </summary>
        public bool BatchInactiveMesh
        {
            get
            {
                return StaticBatchingComponent_GetBatchInactiveMesh(Self);
            }
            set
            {
                StaticBatchingComponent_SetBatchInactiveMesh(Self, value);
            }
        }

        /// <summary>
        /// Global native setting, shared by all instances like the multi-buffer count.
        /// </summary>
        public static bool IsRunTimeSoftwareTransformSceneNodeMultiThread
        {
            get
            {
                return StaticBatchingComponent_GetIsRunTimeSoftwareTransformSceneNodeMultiThread();
            }
            set
            {
                StaticBatchingComponent_SetIsRunTimeSoftwareTransformSceneNodeMultiThread(value);
            }
        }

        /// <summary>
        /// Read from native code on each access. LoadBatches and the helpers check it several
        /// times, so changing it mid-load changes which branches run.
        /// </summary>
        public bool UseRunTimeTransformSceneNode
        {
            get
            {
                return StaticBatchingComponent_GetUseRunTimeTransformSceneNode(Self);
            }
            set
            {
                StaticBatchingComponent_SetUseRunTimeTransformSceneNode(Self, value);
            }
        }

        /// <summary>
        /// A non-zero level means the token belongs to an ancestor type, so the call moves to the
        /// base with the level reduced by one. At level 0, the tokens are those assigned in
        /// GetFastToken.
        /// </summary>
        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level != 0)
            {
                base.SetFastValue(token, level - 1, value);
            }
            else
            {
                switch (token)
                {
                    // Tokens 15 (IsDirty) and 19 (WorldBoundingBox) are read-only, so writes to
                    // them are ignored.
                    case 15:
                        break;
                    case 19:
                        break;
                    case 1:
                        BatchedColladaRoots = (List<Tuple<string, string>>)value;
                        break;
                    case 2:
                        UnresolvedSegments = (Dictionary<MeshComponent, SegmentInfos>)value;
                        break;
                    case 3:
                        OnPreUpdateBatches = (Action)value;
                        break;
                    case 4:
                        OnPreReloadBatch = (Action)value;
                        break;
                    case 5:
                        OnPostReloadBatch = (Action)value;
                        break;
                    case 6:
                        // Token 6 writes the field directly, with no reload or file read. Token 10
                        // goes through the property setter, which reads the file and flags a
                        // reload.
                        staticGeoFilePath = (string)value;
                        break;
                    case 7:
                        useBaseFileName = (bool)value;
                        break;
                    case 8:
                        castShadow = (bool)value;
                        break;
                    case 9:
                        SegmentInfosDict = (Dictionary<string, SegmentInfos>)value;
                        break;
                    case 10:
                        // Unlike token 8, token 17 goes through CastShadow and updates native code
                        // when the value changes; token 8 only stores the field.
                        StaticGeoFilePath = (string)value;
                        break;
                    case 11:
                        SkipReadBatchingFile = (bool)value;
                        break;
                    case 12:
                        Reload = (bool)value;
                        break;
                    case 13:
                        BatchSkinnedMesh = (bool)value;
                        break;
                    case 14:
                        UseBaseFileName = (bool)value;
                        break;
                    case 16:
                        RenderingLayer = (int)value;
                        break;
                    case 17:
                        CastShadow = (bool)value;
                        break;
                    case 18:
                        OptimizeBufferForSpace = (bool)value;
                        break;
                    case 20:
                        BatchInactiveMesh = (bool)value;
                        break;
                    case 21:
                        UseRunTimeTransformSceneNode = (bool)value;
                        break;
                    default:
                        throw new FastAccessException(token);
                }
            }
        }

        /// <summary>
        /// Mirrors SetFastValue. Levels above 0 go to the base, and token numbers follow the table
        /// in GetFastToken.
        /// </summary>
        object IFastAccess.GetFastValue(int token, int level)
        {
            object ret;
            if (level != 0)
            {
                ret = base.GetFastValue(token, level - 1);
            }
            else
            {
                switch (token)
                {
                    case 1:
                        ret = BatchedColladaRoots;
                        break;
                    case 2:
                        ret = UnresolvedSegments;
                        break;
                    case 3:
                        ret = OnPreUpdateBatches;
                        break;
                    case 4:
                        ret = OnPreReloadBatch;
                        break;
                    case 5:
                        ret = OnPostReloadBatch;
                        break;
                    case 6:
                        ret = staticGeoFilePath;
                        break;
                    case 7:
                        ret = useBaseFileName;
                        break;
                    case 8:
                        ret = castShadow;
                        break;
                    case 9:
                        ret = SegmentInfosDict;
                        break;
                    case 10:
                        ret = StaticGeoFilePath;
                        break;
                    case 11:
                        ret = SkipReadBatchingFile;
                        break;
                    case 12:
                        ret = Reload;
                        break;
                    case 13:
                        ret = BatchSkinnedMesh;
                        break;
                    case 14:
                        ret = UseBaseFileName;
                        break;
                    case 15:
                        ret = IsDirty;
                        break;
                    case 16:
                        ret = RenderingLayer;
                        break;
                    case 17:
                        ret = CastShadow;
                        break;
                    case 18:
                        ret = OptimizeBufferForSpace;
                        break;
                    case 19:
                        ret = WorldBoundingBox;
                        break;
                    case 20:
                        ret = BatchInactiveMesh;
                        break;
                    case 21:
                        ret = UseRunTimeTransformSceneNode;
                        break;
                    default:
                        throw new FastAccessException(token);
                }
            }
            return ret;
        }

        /// <summary>
        /// Lazily built table from member key to local token number, shared by all instances.
        /// </summary>
        private static Dictionary<FastTokenKey, int> fastTokenIds;

        /// <summary>
        /// Synchronized on a static method locks on the type, so the lazy table is built at most
        /// once even when called from several threads.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static new int GetFastToken(FastTokenKey fastTokenKey, int level)
        {
            // Twenty-one entries, tokens 1 to 21, each matching a case in GetFastValue.
            if (fastTokenIds == null)
            {
                fastTokenIds = new Dictionary<FastTokenKey, int>(21)
                {
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "BatchedColladaRoots"), 1 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "UnresolvedSegments"), 2 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "OnPreUpdateBatches"), 3 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "OnPreReloadBatch"), 4 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "OnPostReloadBatch"), 5 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "staticGeoFilePath"), 6 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "useBaseFileName"), 7 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "castShadow"), 8 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "SegmentInfosDict"), 9 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "StaticGeoFilePath"), 10 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "SkipReadBatchingFile"), 11 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "Reload"), 12 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "BatchSkinnedMesh"), 13 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "UseBaseFileName"), 14 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "IsDirty"), 15 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "RenderingLayer"), 16 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "CastShadow"), 17 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "OptimizeBufferForSpace"), 18 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "WorldBoundingBox"), 19 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "BatchInactiveMesh"), 20 } ,
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.StaticBatchingComponent", "UseRunTimeTransformSceneNode"), 21 } ,
                };
            }
            int hashCode;
            // A key not found here is looked up in SceneNodeComponent with the level raised by
            // one.
            if (!fastTokenIds.TryGetValue(fastTokenKey, out hashCode))
            {
                hashCode = SceneNodeComponent.GetFastToken(fastTokenKey, level + 1);
            }
            else
            {
                // A key found here keeps its token in the low bits and the level in bits 24 and
                // up. For example, token 6 at level 2 gives 6 | (2 << 24) = 33554438.
                hashCode |= level << 24;
            }
            return hashCode;
        }
    }
}
