/*
 * Runs a native lightmap and probe baker from a scene component and loads its results back onto
 * meshes. The constructor creates a native object, and the wrappers near the end forward each step
 * to an exported C function through that handle. DoBake and BakeProbeSet both run Precompute, then
 * Prebake, then UpdateLighting, then the per-output bake calls. Precompute and Prebake each hash
 * their inputs and reuse a cache file in the native cache directory when the stored hash matches.
 * Prebake also writes the lightmap file that maps mesh paths to parts, texture indices and UV
 * ranges, which AssignLightmaps reads back to load textures and hand them to native code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Ixtarex.Templates;
using Ixtarex.Util;
using System.ComponentModel;
using System.Security;
using System.Threading;
using Ixtarex.Logs;
using Ixtarex.Sequences;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine {
    /// <summary>
    /// Wraps one native lightmap object whose handle lives in `self`; the texture cache in
    /// lightmapTextures and the Status text are the managed state shared by the bake and assign
    /// paths.
    /// </summary>
    [KeepInHeadlessMode(false)]
    public class LightmapComponent : Component, IBakeable, IDisposable, INativeReference {
        #region Static

        /// <summary>
        /// Four-character tag written first in the lightmap file; ReadLightmapFile rejects a file
        /// that starts with any other value.
        /// </summary>
        static readonly int fileCode = FileUtils.FourCC("LMMI");
        /// <summary>
        /// Written second in the lightmap file; ReadLightmapFile returns false on a mismatch, so a
        /// file with another version counts as absent rather than being parsed.
        /// </summary>
        static readonly int fileVersion = 1;

        /// <summary>
        /// Static, so it applies to every instance. When set, AssignLightmaps loads only the
        /// `_N.lowend.tga` irradiance image per texture index and passes no directional texture.
        /// </summary>
        public static bool LowEndMode { get; set; } = false;
        /// <summary>
        /// Separators FindComponent_Quick splits a component path on; all three count the same, so
        /// "A/B:C" and "A\B/C" both split into A, B and C.
        /// </summary>
        public static readonly char[] seps = new[] { '\\', '/', ':' };

        #endregion

        #region Properties

        [Category("010.Automatic System Generation")]
        public int TargetNumPixels {
            get { return targetNumPixels; }
            // Clamps to the range 16384..262144; for example 8000 becomes 16384, 300000 becomes
            // 262144 and 100000 is kept. The clamped value feeds both GetPrecomputeHash and
            // CreateSystems_private.
            set { targetNumPixels = value < 16 * 1024 ? 16 * 1024 : value > 256 * 1024 ? 256 * 1024 : value; }
        }

        [Category("010.Automatic System Generation")]
        public float MaxDistanceInPixelSizeUnits { get; set; } = 160.0f;

        [Category("020.Environment Map")]
        public GameObject EnvGameObject { get; set; }

        [Category("020.Environment Map")]
        public Color EnvColor { get; set; } = Color.White;

        [Category("020.Environment Map")]
        public float EnvIntensity { get; set; }

        /// <summary>
        /// Clamped to 1..64 through GameMath.Clamp. The value goes into the precompute hash, the
        /// environment map setup in UpdateLighting, CreateSystems_private and
        /// CreateProbeSet_private.
        /// </summary>
        [Category("020.Environment Map")]
        public int EnvResolution { get { return envResolution; } set { envResolution = GameMath.Clamp(value, 1, 64); } }

        /// <summary>
        /// Pixel size for meshes that have no LightmapParametersComponent among their parents, and
        /// the base of the global cluster size (OutputPixelSize * ClusterSizeRatio) passed to
        /// CreateSystems_private; with defaults that is 1 * 2.5 = 2.5.
        /// </summary>
        [Category("030.Precompute Parameters")]
        public float OutputPixelSize { get; set; } = 1f;

        /// <summary>
        /// Also scales per-mesh cluster size: a mesh whose parameters give pixel size 0.5 gets 0.5
        /// * 2.5 = 1.25, while a mesh without parameters gets -1.
        /// </summary>
        [Category("030.Precompute Parameters")]
        public float ClusterSizeRatio { get; set; } = 2.5f;

        /// <summary>
        /// Passed unchanged to CreateSystems_private and included in the precompute hash, so
        /// changing it invalidates precompute.bin.
        /// </summary>
        [Category("030.Precompute Parameters")]
        public int IrradianceBudget { get; set; } = 64;

        [Category("030.Precompute Parameters")]
        public int IrradianceQuality { get; set; } = 8192;

        [Category("030.Precompute Parameters")]
        public int SamplesPerCluster { get; set; } = 32;

        /// <summary>
        /// Part of the precompute hash and passed to CreateSystems_private; each
        /// TagLightmapComponent passes its own BackFaceTolerance to CreateBakeSystem_private
        /// separately.
        /// </summary>
        [Category("030.Precompute Parameters")]
        public float BackFaceTolerance { get; set; }

        /// <summary>
        /// DoBake runs the direct bake when this is above zero or when final gather is active;
        /// BakeProbeSet passes it as the direct scale to ComposeProbeSetOutputs_private.
        /// </summary>
        [Category("040.Composition")]
        public float Direct { get; set; } = 1f;

        /// <summary>
        /// At zero or below DoBake skips the indirect bake and also turns final gather off, because
        /// final gather needs Indirect &gt; 0.
        /// </summary>
        [Category("040.Composition")]
        public float Indirect { get; set; } = 1f;

        /// <summary>
        /// Only takes effect together with Indirect &gt; 0; it then forces both the indirect and
        /// direct bakes and adds the final gather pass after visibility.
        /// </summary>
        [Category("040.Composition")]
        public bool FinalGather { get; set; } = true;

        /// <summary>
        /// Any value above zero makes DoBake run the ambient occlusion bake; zero or less skips it.
        /// </summary>
        [Category("040.Composition")]
        public float AmbientOcclusion { get; set; } = 1f;

        /// <summary>
        /// Passed to GenerateAlbedoAndEmissiveTextures_private for every bake system when Prebake
        /// rebuilds its data.
        /// </summary>
        [Category("045.Misc")]
        public float EmissivityScale { get; set; } = 1.0f;

        /// <summary>
        /// Included in the prebake hash and passed as padding to each parallel
        /// PackBakeSystemCharts_private call.
        /// </summary>
        [Category("046.Packing")]
        public int ChartsPadding { get; set; } = 2;

        /// <summary>
        /// Passed to CreateAtlasMeshes_private at the start of every GenerateBakeSystems run.
        /// </summary>
        [Category("046.Packing")]
        public bool BreakChartOnMaterialBoundary { get; set; } = true;

        [FileName("Lightmap File", "*.Lightmap")]
        [Category("050.Baker")]
        public string LightmapFilePath {
            // Returns the explicit path when one is set, otherwise the baked-data path from
            // IBakeable. Other methods read the lightmapFilePath field directly instead of this
            // getter, so they depend on OnCreate or this setter having filled the field.
            get {
                if (!String.IsNullOrEmpty(lightmapFilePath)) {
                    return lightmapFilePath;
                }
                else {
                    return (this as IBakeable).GetBakedDataPath();
                }
            }
            set {
                // Stores the value as given, possibly relative, for file access through
                // AssetStream, but sends the absolute form to the native object as its output
                // path.
                lightmapFilePath = value;

                SetOutputFilePath_private(GameApplication.GetAbsolutePath(lightmapFilePath));
            }
        }

        #endregion

        /// <summary>
        /// Creates the native object immediately, so the wrappers have a handle from construction
        /// on; once the handle is zero GetLiveSelf throws ObjectDisposedException.
        /// </summary>
        public LightmapComponent()
        {
            ConstructNative();
        }

        /// <summary>
        /// Empty until OnCreate or the setter fills it; the read, write and assign methods use this
        /// field directly.
        /// </summary>
        private string lightmapFilePath = String.Empty;
        /// <summary>
        /// Backing text for Status; the bake steps overwrite it before each stage, and Bake sets it
        /// to "Error" when DoBake fails.
        /// </summary>
        private string progressString = "Ready";

        /// <summary>
        /// Starts at 196 * 1024 = 200704, inside the range the TargetNumPixels setter allows.
        /// </summary>
        private int targetNumPixels = 196 * 1024;
        private int envResolution = 16;

        /// <summary>
        /// Links the native object to the owning game object's native handle, then fills an empty
        /// path through the property setter so the native output path is set as well.
        /// </summary>
        protected override void OnCreate() {
            Owner_private = ((INativeReference)GameObject).Self;

            if (String.IsNullOrEmpty(lightmapFilePath)) {
                LightmapFilePath = (this as IBakeable).GetBakedDataPath();
            }
        }

        /// <summary>
        /// Combines the precompute settings, the pixel size of every active
        /// LightmapParametersComponent and the geometry hash of every mesh in active
        /// TagLightmapComponents. Precompute compares the result with the first int in
        /// precompute.bin, so any change here forces a full rebuild.
        /// </summary>
        public int GetPrecomputeHash() {
            var hashsum = HashSum.FromObjects(
                OutputPixelSize,
                ClusterSizeRatio,
                IrradianceBudget,
                IrradianceQuality,
                BackFaceTolerance,
                EnvResolution,
                SamplesPerCluster,

                TargetNumPixels,
                MaxDistanceInPixelSizeUnits,

                SkipMeshWithBadUV
            );

            // Only active components count here, while Precompute itself walks AllComponents and
            // checks the tag's Active flag.
            var precompParamComps = World.Root.AllActiveComponents.OfType<LightmapParametersComponent>();
            hashsum.Append(HashSum.FromEnumerable(precompParamComps, (p) => HashSum.FromObjects(p.OutputPixelSize)));

            var taggedMeshes = World.Root.AllActiveComponents.OfType<TagLightmapComponent>().SelectMany((t) => t.MeshComponents);
            hashsum.Append(HashSum.FromEnumerable(taggedMeshes, (m) => HashSum.FromObjects(m.GetGeometryHash())));

            // Narrowed to int because the cache files store the hash as a 32-bit value.
            return (int)hashsum;
        }

        /// <summary>
        /// Hashes the packing inputs: ChartsPadding, the per-tag bake settings and each parameter
        /// component's chart scale and transparency color. Prebake compares it with the first int
        /// in prebake.bin to decide whether chart packing and texture generation must run again.
        /// </summary>
        public int GetPrebakeHash() {
            var hashsum = HashSum.FromObjects(
                ChartsPadding
            );

            var bakeSysComps = World.Root.AllActiveComponents.OfType<TagLightmapComponent>();
            hashsum.Append(HashSum.FromEnumerable(
                bakeSysComps,
                (t) => HashSum.FromObjects(
                    t.Size,
                    t.LightmapCount,
                    t.PushOff,
                    t.AODistance,
                    t.AOQuality,
                    t.AOCullingThreshold,
                    t.MaxAntialiasingSamples,
                    t.MaxLightSamples,
                    t.PostProcessingFilterSize,
                    t.FinalGatherQuality,
                    t.FinalGatherPostFiltering
                )
            ));

            var precompParamComps = World.Root.AllActiveComponents.OfType<LightmapParametersComponent>();
            hashsum.Append(HashSum.FromEnumerable(precompParamComps, (p) => HashSum.FromObjects(p.ChartsScale, p.TransparencyColor)));

            return (int)hashsum;
        }

        [Category("050.Baker")]
        public bool ForcePrecompute { get; set; }

        /// <summary>
        /// Stored only on the native side; both accessors go through the handle, so reading it
        /// after disposal throws ObjectDisposedException.
        /// </summary>
        [Category("050.Baker")]
        public bool SkipMeshWithBadUV {
            get { return GetSkipMeshWithBadUV(); }
            set { SetSkipMeshWithBadUV(value); }
        }

        /// <summary>
        /// Returns the active lights with LightUsage.Regular, minus any in ignoredLights; a null
        /// list ignores nothing. Lights are scanned over all components and filtered on their own
        /// Active flag.
        /// </summary>
        private IEnumerable<LightComponent> CollectLights(List<LightComponent> ignoredLights = null) {
            var lightComponents = new List<LightComponent>();

            foreach (var lightComponent in World.Root.AllComponents.OfType<LightComponent>()) {
                if ((lightComponent.Active) && (lightComponent.LightUsage == LightUsage.Regular)) {
                    // Exclusion uses `==`, so a light is skipped only when the list holds an entry
                    // equal to it under that operator.
                    if ((ignoredLights == null) || (!ignoredLights.Exists(x => (x == lightComponent)))) {
                        lightComponents.Add(lightComponent);
                    }
                }
            }

            return lightComponents;
        }

        /// <summary>
        /// Progress text set before each native step; hidden from the property grid and from
        /// templates.
        /// </summary>
        [Ixtarex.Templates.TemplateIgnore(true)]
        [Browsable(false)]
        public string Status {
            get { return progressString; }
            set { this.progressString = value; }
        }

        /// <summary>
        /// On success Status keeps the text of the last step that ran, such as "Baking visibility"
        /// or "Baking final gather"; on failure it is set to "Error".
        /// </summary>
        public void Bake() {
            if (!DoBake()) {
                Status = "Error";
            }
        }

        [Browsable(false)]
        public bool UseBaseFileName { get; set; }

        /// <summary>
        /// Always reports false.
        /// </summary>
        public bool IsDirty { get { return false; } }

        [Ixtarex.Templates.TemplateIgnore(true)]
        [Browsable(false)]
        public TextureCube EnvMap {
            get { return envMap; }
            set {
                if (envMap != null) {
                    envMap.Dispose();
                    envMap = null;
                }

                envMap = value;
            }
        }

        TextureCube envMap;

        /// <summary>
        /// Restores the original UVs, then validates each active, statically batchable mesh of
        /// every active, non-ignored TagLightmapComponent at strictness int.MaxValue, and finally
        /// reapplies lightmaps from the current lightmap file.
        /// </summary>
        public void CheckUVs() {
            RestoreUVs_private();

            foreach (var taggedMesh in World.Root.AllComponents.OfType<TagLightmapComponent>()) {
                if ((taggedMesh.Active) && (!taggedMesh.Ignore)) {
                    foreach (var meshCmp in taggedMesh.MeshComponents) {
                        if (meshCmp.Active && meshCmp.GetStaticallyBatchable(false)) {
                            ValidateUV_private(((INativeReference)meshCmp).Self, meshCmp.Path, int.MaxValue);
                        }
                    }
                }
            }

            AssignLightmaps();
        }

        /// <summary>
        /// Builds the lightmap file from the native instance list. Instances are grouped by mesh
        /// path and keep native order within a path, and each one gets a UV offset equal to the
        /// running vertex total; three instances of 100, 50 and 30 vertices get offsets 0, 100 and
        /// 150.
        /// </summary>
        private void WriteLightmapFile() {
            int instCount = GetInstanceCount_private();

            Dictionary<string, MeshInfo> meshInfos = new Dictionary<string, MeshInfo>();

            int uvOffset = 0;

            for (int i = 0; i < instCount; i++) {
                var path = GetInstancePath_private(i);

                MeshInfo meshInfo;
                // Several native instances can share one path, for example several parts of one
                // mesh, so they are collected under one MeshInfo.
                if (!meshInfos.TryGetValue(path, out meshInfo)) {
                    meshInfo = new MeshInfo(path);

                    meshInfos.Add(path, meshInfo);
                }

                InstanceInfo instInfo;
                // Stored one higher than the native part index, so native part 0 is written as 1;
                // AssignLightmaps passes this stored value on unchanged.
                instInfo.Part = GetInstancePartIdx_private(i) + 1;
                // The texture index is the instance's bake system, which AssignLightmaps turns
                // into the `_N` suffix of the image names.
                instInfo.TextureIdx = GetInstanceBakeSystem_private(i);
                instInfo.UVOffset = uvOffset;
                var vertexCount = GetInstanceVertexCount_private(i);
                instInfo.UVCount = vertexCount;

                uvOffset += vertexCount;

                meshInfo.InstanceInfos.Add(instInfo);
            }

            // Written where ReadLightmapFile and AssignLightmaps read it.
            using (Stream stream = AssetStream.OpenWrite(lightmapFilePath)) {
                using (BinaryWriter writer = new BinaryWriter(stream)) {
                    // Layout: tag, version, mesh count, then each MeshInfo as path, instance count
                    // and four ints per instance; ReadLightmapFile must read in the same order.
                    writer.Write(fileCode);
                    writer.Write(fileVersion);

                    writer.Write(meshInfos.Count);

                    meshInfos.ForEach(x => x.Value.Write(writer));
                }
            }
        }

        /// <summary>
        /// Returns false with meshInfos left null when the file is missing or its tag or version
        /// does not match. A truncated file makes BinaryReader throw EndOfStreamException rather
        /// than return false.
        /// </summary>
        private bool ReadLightmapFile(out MeshInfo[] meshInfos) {
            meshInfos = null;

            var filePath = lightmapFilePath;

            if (TalrolinStream.Exists(filePath)) {
                // The whole file is read into memory before parsing.
                using (var ms = new MemoryStream(AssetStream.ReadAllBytes(filePath))) {
                    using (BinaryReader reader = new BinaryReader(ms)) {
                        if (reader.ReadInt32() != fileCode) {
                            return false;
                        }

                        if (reader.ReadInt32() != fileVersion) {
                            return false;
                        }

                        var n = reader.ReadInt32();

                        meshInfos = new MeshInfo[n];

                        for (int i = 0; i < n; i++) {
                            meshInfos[i] = MeshInfo.Read(reader);
                        }
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Does nothing when the lightmap file is missing or invalid. For each stored mesh path
        /// that still resolves, it loads the textures for each instance's index on first use,
        /// caches them in lightmapTextures and sends them with the UV range to native code; paths
        /// that no longer resolve are skipped.
        /// </summary>
        public void AssignLightmaps() {
            var filePath = lightmapFilePath;

            if (TalrolinStream.Exists(filePath)) {
                MeshInfo[] meshInfos;
                if (!ReadLightmapFile(out meshInfos)) {
                    return;
                }

                // Begin and End bracket the per-instance assignments; the finally block makes sure
                // End runs even when loading or assigning throws.
                BeginAssignLightmap_private(filePath);

                try {
                    foreach (var meshInfo in meshInfos) {
                        var component = FindComponent_Quick(meshInfo.Path);
                        if (component != null) {
                            var meshComponent = component as MeshComponent;

                            foreach (var instInfo in meshInfo.InstanceInfos) {
                                // Grows the cache with null slots up to the needed index: with 2
                                // entries and index 4, it adds 4 + 1 - 2 = 3 nulls so that index 4
                                // exists.
                                if (lightmapTextures.Count <= instInfo.TextureIdx) {
                                    lightmapTextures.AddRange(Enumerable.Repeat(default(LightmapTextures), instInfo.TextureIdx + 1 - lightmapTextures.Count));
                                }

                                var textures = lightmapTextures[instInfo.TextureIdx];
                                // A null slot means not loaded yet. After one attempt the slot
                                // holds a LightmapTextures even if both images were missing, so
                                // later instances with the same index do not try the disk again.
                                if (textures == null) {
                                    Texture2D irradiance = null;
                                    Texture2D directional = null;

                                    string irradianceName = null;
                                    string directionalName = null;

                                    // For file "scene.Lightmap" and index 3 the names are
                                    // "scene.Lightmap_3.tga" and "scene.Lightmap_3.dirirr.tga", or
                                    // only "scene.Lightmap_3.lowend.tga" in low-end mode.
                                    if (LowEndMode) {
                                        irradianceName = filePath + string.Format("_{0}.lowend.tga", instInfo.TextureIdx);
                                    }
                                    else {
                                        irradianceName = filePath + string.Format("_{0}.tga", instInfo.TextureIdx);
                                        directionalName = filePath + string.Format("_{0}.dirirr.tga", instInfo.TextureIdx);
                                    }

                                    try {
                                        // Irradiance is loaded as sRGB and the directional image
                                        // without that option; both use linear filtering without
                                        // mip blending.
                                        irradiance = Texture.FromFile(irradianceName, Texture.CreateOptions.SRGB) as Texture2D;
                                        if (irradiance != null) {
                                            irradiance.Filter = TextureFilter.LinearMipNone;
                                        }

                                        // A missing file ends the whole try block, so when the
                                        // irradiance image is absent the directional one is not
                                        // attempted and both slots stay null.
                                        directional = directionalName != null ? Texture.FromFile(directionalName, Texture.CreateOptions.None) as Texture2D : null;
                                        if (directional != null) {
                                            directional.Filter = TextureFilter.LinearMipNone;
                                        }
                                    }
                                    catch (FileNotFoundException) {
                                    }

                                    textures = new LightmapTextures(irradiance, directional);
                                    lightmapTextures[instInfo.TextureIdx] = textures;
                                }

                                // Missing textures are passed as zero handles, so native code
                                // receives an assignment for every instance even when its images
                                // could not be loaded.
                                AssignLightmap_private(
                                    ((INativeReference)meshComponent).Self,
                                    instInfo.Part,
                                    textures.Irradiance != null ? textures.Irradiance.Handle : IntPtr.Zero,
                                    textures.Directional != null ? textures.Directional.Handle : IntPtr.Zero,
                                    instInfo.UVOffset,
                                    instInfo.UVCount
                                );
                            }
                        }
                    }
                }
                finally {
                    EndAssignLightmap_private();
                }
            }
        }

        /// <summary>
        /// Disposes every cached texture pair, skipping null slots, and empties the cache so the
        /// next AssignLightmaps reloads from disk.
        /// </summary>
        public void UnassignLightmaps() {
            lightmapTextures.ForEach(x => x?.Dispose());

            lightmapTextures.Clear();
        }

        /// <summary>
        /// Used when files on disk changed: dropping the cache first forces AssignLightmaps to load
        /// fresh images instead of reusing cached ones.
        /// </summary>
        public void ReassignLightmaps() {
            UnassignLightmaps();
            AssignLightmaps();
        }

        #region Texture Load 

        /// <summary>
        /// One instance record, serialized as four 32-bit ints in declaration order; Write and Read
        /// must keep the same order.
        /// </summary>
        struct InstanceInfo {
            public int Part;
            public int TextureIdx;
            public int UVOffset;
            public int UVCount;

            public void Write(BinaryWriter writer) {
                writer.Write(Part);
                writer.Write(TextureIdx);
                writer.Write(UVOffset);
                writer.Write(UVCount);
            }

            public static InstanceInfo Read(BinaryReader reader) {
                InstanceInfo instInfo;
                instInfo.Part = reader.ReadInt32();
                instInfo.TextureIdx = reader.ReadInt32();
                instInfo.UVOffset = reader.ReadInt32();
                instInfo.UVCount = reader.ReadInt32();

                return instInfo;
            }
        }

        /// <summary>
        /// Groups the instance records for one mesh path; the path is written as a length-prefixed
        /// string, followed by the record count and the records.
        /// </summary>
        class MeshInfo {
            public MeshInfo(string path) {
                Path = path;
            }

            public string Path { get; }

            public List<InstanceInfo> InstanceInfos {
                get { return instanceInfos; }
            }

            List<InstanceInfo> instanceInfos = new List<InstanceInfo>();

            public void Write(BinaryWriter writer) {
                writer.Write(Path);

                writer.Write(InstanceInfos.Count);
                InstanceInfos.ForEach(x => x.Write(writer));
            }

            public static MeshInfo Read(BinaryReader reader) {
                var meshInfo = new MeshInfo(reader.ReadString());

                // This is the record count written by Write; setting Capacity first avoids
                // regrowing the list while reading.
                var uvCount = reader.ReadInt32();
                meshInfo.InstanceInfos.Capacity = uvCount;

                for (int i = 0; i < uvCount; i++) {
                    meshInfo.InstanceInfos.Add(InstanceInfo.Read(reader));
                }

                return meshInfo;
            }
        }

        /// <summary>
        /// Owns one irradiance and one directional texture for a texture index. Dispose nulls each
        /// field after disposing it, so a second Dispose does nothing.
        /// </summary>
        class LightmapTextures : IDisposable {
            public LightmapTextures(Texture2D irradiance, Texture2D directional) {
                Irradiance = irradiance;
                Directional = directional;
            }

            public void Dispose() {
                if (Irradiance != null) {
                    Irradiance.Dispose();
                    Irradiance = null;
                }

                if (Directional != null) {
                    Directional.Dispose();
                    Directional = null;
                }
            }

            public Texture2D Irradiance { get; set; }
            public Texture2D Directional { get; set; }
        }

        /// <summary>
        /// Indexed by texture index from the lightmap file; null entries are indices not loaded
        /// yet. AssignLightmaps fills it, UnassignLightmaps disposes and clears it.
        /// </summary>
        List<LightmapTextures> lightmapTextures = new List<LightmapTextures>();

        #endregion

        /// <summary>
        /// Uses the first active DominantDirectionalLightComponent and returns its negated
        /// direction scaled by color luminosity and intensity; direction (0,-1,0), luminosity 0.5
        /// and intensity 2 give (0,1,0). Returns zero when no such light exists.
        /// </summary>
        private Vector3 GetDominantLightDirection() {
            var lights = World.Root.AllActiveComponents.OfType<DominantDirectionalLightComponent>();
            if ((lights != null) && (lights.Any())) {
                var light = lights.First();
                if (light != null) {
                    DominantDirectionalLightComponent dominantDirectionalLightComponent = light as DominantDirectionalLightComponent;

                    return -dominantDirectionalLightComponent.Direction * dominantDirectionalLightComponent.LightColor.Luminosity * dominantDirectionalLightComponent.LightIntensity;
                }
            }

            return Vector3.Zero;
        }

        /// <summary>
        /// Color as a vector times intensity for the first active dominant light, so white at
        /// intensity 3 gives (3,3,3); zero when none exists.
        /// </summary>
        private Vector3 GetDominantLightIntensity() {
            var lights = World.Root.AllActiveComponents.OfType<DominantDirectionalLightComponent>();
            if ((lights != null) && (lights.Any())) {
                var light = lights.First();
                if (light != null) {
                    DominantDirectionalLightComponent dominantDirectionalLightComponent = light as DominantDirectionalLightComponent;

                    return dominantDirectionalLightComponent.LightColor.ToVector3() * dominantDirectionalLightComponent.LightIntensity;
                }
            }

            return Vector3.Zero;
        }

        public void ComposeAndCommitLightmapFiles() {
        }
        #region Events

        /// <summary>
        /// Assignment is posted to the world's synchronization context, so it runs later on that
        /// context instead of inside the activation call; before creation nothing is scheduled.
        /// </summary>
        public override void OnActivate() {
            if (Created) {
                World.Context.Post(new SendOrPostCallback((x) => { AssignLightmaps(); }), null);
            }
        }
        /// <summary>
        /// Releases the cached textures at once; before creation nothing is done.
        /// </summary>
        public override void OnDeactivate() {
            if (Created) {
                UnassignLightmaps();
            }
        }

        #endregion

        #region Precompute

        /// <summary>
        /// Layout: precompute hash, instance count, then path, part index and system index per
        /// instance, and finally the system count; ReadPrecomputeFile reads the same sequence.
        /// </summary>
        private void WritePrecomputeFile(int precomputeHash) {
            using (Stream stream = AssetStream.OpenWrite(System.IO.Path.Combine(GetCacheDirPath(), "precompute.bin"))) {
                using (BinaryWriter writer = new BinaryWriter(stream)) {
                    writer.Write(precomputeHash);

                    int instCount = GetInstanceCount_private();
                    writer.Write(instCount);

                    for (int i = 0; i < instCount; i++) {
                        var path = GetInstancePath_private(i);
                        var partIdx = GetInstancePartIdx_private(i);
                        var systemIdx = GetInstanceSystemIdx_private(i);

                        writer.Write(path);
                        writer.Write(partIdx);
                        writer.Write(systemIdx);
                    }

                    int sysCount = GetSystemCount_private();
                    writer.Write(sysCount);
                }
            }
        }

        /// <summary>
        /// Rebuilds native precompute state from the cache. It returns false on a missing file or a
        /// hash mismatch, and resets native precompute when a stored path no longer resolves to a
        /// MeshComponent, so instances created before that point are not left behind.
        /// </summary>
        private bool ReadPrecomputeFile(int precomputeHash) {
            var precompilePath = System.IO.Path.Combine(GetCacheDirPath(), "precompute.bin");

            if (TalrolinStream.Exists(precompilePath)) {
                using (var ms = new MemoryStream(AssetStream.ReadAllBytes(precompilePath))) {
                    using (var reader = new BinaryReader(ms)) {
                        if (reader.ReadInt32() != precomputeHash) {
                            return false;
                        }

                        int instCount = reader.ReadInt32();
                        for (int i = 0; i < instCount; i++) {
                            var path = reader.ReadString();
                            var partIdx = reader.ReadInt32();
                            var systemIdx = reader.ReadInt32();

                            var component = FindComponent_Quick(path);

                            MeshComponent meshComponent = component as MeshComponent;
                            if (meshComponent == null) {
                                ResetPrecompute_private();
                                return false;
                            }

                            CreatePrecomputedInstance_private(((INativeReference)meshComponent).Self, partIdx, path, systemIdx);
                        }

                        var sysCount = reader.ReadInt32();

                        // Systems are created after all instances, matching the order in which
                        // WritePrecomputeFile stored them.
                        CreatePrecomputedSystems_private(sysCount);

                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks child objects by name from the world root for every segment but the last, skipping
        /// empty segments, then returns the component of the reached object whose name equals the
        /// last segment. "Level/Rock:Mesh" resolves child Level, then child Rock, then its
        /// component named Mesh; a path with no separator searches the root's own components.
        /// </summary>
        private Component FindComponent_Quick(string path) {
            GameObject parent = this.World.Root;

            var names = path.Split(seps);

            for (int i = 0, N = (names.Length - 1); i < N; ++i) {
                var name = names[i];
                if (string.IsNullOrEmpty(name)) {
                    continue;
                }

                parent = parent.GetChildByName(name);
                // Any missing intermediate object ends the search with null.
                if (parent == null) {
                    return null;
                }
            }

            foreach (var comp in parent.Components) {
                if (comp.Name == names.Last()) {
                    return comp;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first LightmapParametersComponent found on the mesh's Parents, in the order
        /// Parents yields them, or null when none carries one.
        /// </summary>
        private static LightmapParametersComponent GetLightmapParameters(MeshComponent meshComponent) {
            foreach (var pComp in meshComponent.Parents) {
                var pComponent = pComp.GetComponent<LightmapParametersComponent>();
                if (pComponent != null) {
                    return pComponent;
                }
            }

            return null;
        }

        /// <summary>
        /// Computes the hash before resetting native state, then either restores instances and
        /// systems from precompute.bin or rebuilds everything and writes a new cache. Returns false
        /// when the license check fails, when no mesh instances are created or when more than 128
        /// systems result.
        /// </summary>
        private bool Precompute() {
            var precomputeHash = GetPrecomputeHash();

            var sw = new Stopwatch();
            sw.Start();

            ResetPrecompute_private();

            if (!ValidateLicense_private()) {
                return false;
            }

            // A local copy lets a cache miss force the rebuild without changing the
            // ForcePrecompute property.
            var forcePrecompute = ForcePrecompute;

            // When ForcePrecompute is set the cache file is not read at all; otherwise a failed
            // read switches to the full rebuild.
            if (!forcePrecompute && !ReadPrecomputeFile(precomputeHash)) {
                forcePrecompute = true;
            }

            if (forcePrecompute) {
                // Clearing the cache and restoring UVs before collecting means instances are built
                // from the meshes' own UVs rather than ones baked in an earlier run.
                ClearCache_private();
                RestoreUVs_private();

                Status = "Collecting instances";
                int meshesCount = 0;

                foreach (var taggedMeshComp in World.Root.AllComponents.OfType<TagLightmapComponent>()) {
                    if ((taggedMeshComp.Active) && (!taggedMeshComp.Ignore)) {
                        foreach (var meshComponent in taggedMeshComp.MeshComponents) {
                            var lightmapParams = GetLightmapParameters(meshComponent);

                            var outputPixelSize = lightmapParams != null ? lightmapParams.OutputPixelSize : this.OutputPixelSize;
                            // Meshes without a parameters component get cluster size -1, while the
                            // global cluster size still goes to CreateSystems_private.
                            var clusterSize = lightmapParams != null ? lightmapParams.OutputPixelSize * this.ClusterSizeRatio : -1.0f;
                            
                            // The returned counts are summed; the total is the number of geometry
                            // indices packed below.
                            meshesCount += CreateInstances_private(((INativeReference)meshComponent).Self, meshComponent.Path, outputPixelSize, clusterSize);
                        }
                    }
                }

                if (meshesCount == 0) {
                    return false;
                }

                Status = "Packing geometries";

                {
                    // One thread-pool task per geometry index; WaitAll blocks until all finish and
                    // rethrows any task failure as an AggregateException.
                    var tasks = new List<Task>(meshesCount);
                    // Each lambda call receives its own idx, so every task packs a different
                    // geometry.
                    Enumerable.Range(0, meshesCount).ForEach(idx => {
                        tasks.Add(Task.Run(() => {
                            PackGeometry_private(idx);
                        }));
                    });

                    Task.WaitAll(tasks.ToArray());
                }

                Status = "Generating Enlighten systems";

                var systemsCount = CreateSystems_private(
                    TargetNumPixels,
                    MaxDistanceInPixelSizeUnits,
                    OutputPixelSize * ClusterSizeRatio,
                    IrradianceBudget,
                    IrradianceQuality,
                    BackFaceTolerance,
                    EnvResolution,
                    SamplesPerCluster
                );

                // Returning here skips WritePrecomputeFile, so no cache is written for a result
                // with more than 128 systems.
                if (systemsCount > 128) {
                    return false;
                }

                // These steps run in a fixed order, each on the state left by the one before: pack
                // systems, cluster them, precompute them, then create ray origin positions.
                Status = "Packing systems";
                PackSystems_private();

                Status = "Clustering systems";
                ClusterSystems_private();

                Status = "Precomputing systems";
                LightPrecomputeSystems_private();

                Status = "Creating ray origin positions";
                CreateRayOriginPositions_private();

                // The cache is written only after every step succeeded, so an exception leaves any
                // earlier precompute.bin in place.
                WritePrecomputeFile(precomputeHash);
            }

            sw.Stop();

            return true;
        }

        #endregion

        #region Prebake
        /// <summary>
        /// Resets the bake state, builds atlas meshes, drops cached textures, then creates one bake
        /// system per active, non-ignored TagLightmapComponent that has meshes. Always returns
        /// true.
        /// </summary>
        private bool GenerateBakeSystems() {
            ResetBake_private();
            CreateAtlasMeshes_private(BreakChartOnMaterialBoundary);

            UnassignLightmaps();

            var lightmapFrags = World.Root.AllComponents.OfType<TagLightmapComponent>().ToList();
            // Tags with InputOnly false sort before true ones, and within each group tags with
            // more parents come first: A(false, 3 parents), B(false, 1), C(true, 5) are processed
            // as A, B, C.
            lightmapFrags.Sort(
                new Comparison<TagLightmapComponent>((x, y) => {
                    int c = x.InputOnly.CompareTo(y.InputOnly);
                    if (c == 0) {
                        // Arguments are swapped on purpose so the parent count sorts in descending
                        // order.
                        return y.Parents.Count().CompareTo(x.Parents.Count());
                    }

                    return c;
                })
            );

            foreach (var lightmapFragComp in lightmapFrags) {
                if (lightmapFragComp.Active && !lightmapFragComp.Ignore) {
                    var meshComponents = lightmapFragComp.MeshComponents;
                    if (meshComponents.Any()) {
                        var bakeSystemIdx = CreateBakeSystem_private(
                            lightmapFragComp.Size,
                            lightmapFragComp.InputOnly,
                            lightmapFragComp.PushOff,
                            lightmapFragComp.AODistance,
                            lightmapFragComp.AOQuality,
                            lightmapFragComp.AOCullingThreshold,
                            lightmapFragComp.MaxAntialiasingSamples,
                            lightmapFragComp.MaxLightSamples,
                            lightmapFragComp.PostProcessingFilterSize,
                            lightmapFragComp.BackFaceTolerance,
                            lightmapFragComp.FinalGatherQuality,
                            lightmapFragComp.FinalGatherPostFiltering
                        );

                        foreach (MeshComponent meshComponent in meshComponents) {
                            var lightmapParams = GetLightmapParameters(meshComponent);

                            // Chart weight is the square of the chart scale, so scale 2 gives
                            // weight 4; meshes without parameters use 1 and a white transparency
                            // color.
                            var weightScale = lightmapParams != null ? lightmapParams.ChartsScale*lightmapParams.ChartsScale : 1.0f;
                            var transparencyColor = lightmapParams != null ? lightmapParams.TransparencyColor : Color.White;

                            AssignInstancesToBakeSystem_private(
                                ((INativeReference)meshComponent).Self, 
                                bakeSystemIdx,
                                weightScale,
                                transparencyColor                          
                            );
                        }

                        // The system is created and filled first, then split into LightmapCount
                        // parts when more than one lightmap is asked for.
                        if (lightmapFragComp.LightmapCount > 1) {
                            SplitBakeSystem_private(bakeSystemIdx, lightmapFragComp.LightmapCount);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// One parsed prebake record per native instance, in instance index order: its bake system
        /// and the packed rectangle of each chart.
        /// </summary>
        private struct PrebakeInstInfo {
            public int BakeSystemIdx;
            public List<AxisBox2> ChartRects;
        }

        /// <summary>
        /// Record of a path followed by a part index, read in that order.
        /// </summary>
        private class PrecompInstanceInfo {
            public string Path { get; set; }
            public int PartIdx { get; set; }

            static public PrecompInstanceInfo Read(BinaryReader reader) {
                return new PrecompInstanceInfo {
                    Path = reader.ReadString(),
                    PartIdx = reader.ReadInt32()
                };
            }
        }

        /// <summary>
        /// Layout: prebake hash, instance count, then per instance its bake system index, chart
        /// count and four floats per chart (min X, min Y, max X, max Y).
        /// </summary>
        private void WritePrebakeFile(int prebakeHash) {
            using (Stream stream = AssetStream.OpenWrite(System.IO.Path.Combine(GetCacheDirPath(), "prebake.bin"))) {
                using (BinaryWriter writer = new BinaryWriter(stream)) {
                    writer.Write(prebakeHash);

                    int instCount = GetInstanceCount_private();
                    writer.Write(instCount);

                    for (int i = 0; i < instCount; i++) {
                        int bakeSystemIdx = GetInstanceBakeSystem_private(i);
                        writer.Write(bakeSystemIdx);

                        int chartCount = GetInstanceChartCount_private(i);
                        writer.Write(chartCount);

                        for (int j = 0; j < chartCount; j++) {
                            var rect = GetInstanceChartPackedBoundingRect_private(i, j);
                            writer.Write(rect.MinEdge.X);
                            writer.Write(rect.MinEdge.Y);
                            writer.Write(rect.MaxEdge.X);
                            writer.Write(rect.MaxEdge.Y);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses prebake.bin without checking the hash; returns false only when the file is
        /// missing, leaving hash 0 and the list null.
        /// </summary>
        private bool ReadPrebakeFile(out int hash, out List<PrebakeInstInfo> prebakeInstInfos) {
            var prebakePath = System.IO.Path.Combine(GetCacheDirPath(), "prebake.bin");

            hash = 0;
            prebakeInstInfos = null;

            if (TalrolinStream.Exists(prebakePath)) {
                using (var ms = new MemoryStream(AssetStream.ReadAllBytes(prebakePath))) {
                    using (BinaryReader reader = new BinaryReader(ms)) {
                        hash = reader.ReadInt32();

                        int instCount = reader.ReadInt32();

                        prebakeInstInfos = new List<PrebakeInstInfo>(instCount);

                        for (int i = 0; i < instCount; i++) {
                            PrebakeInstInfo instInfoDesc;
                            instInfoDesc.BakeSystemIdx = reader.ReadInt32();

                            int chartCount = reader.ReadInt32();
                            instInfoDesc.ChartRects = new List<AxisBox2>(chartCount);

                            for (int j = 0; j < chartCount; j++) {
                                float mnx = reader.ReadSingle();
                                float mny = reader.ReadSingle();
                                float mxx = reader.ReadSingle();
                                float mxy = reader.ReadSingle();

                                instInfoDesc.ChartRects.Add(AxisBox2.FromPoints(new Vector2(mnx, mny), new Vector2(mxx, mxy)));
                            }

                            prebakeInstInfos.Add(instInfoDesc);
                        }
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false on a missing file or a hash mismatch, otherwise pushes every stored chart
        /// rectangle back into native code. Rectangles are applied by position, so they rely on the
        /// native instance list having the same order as when the file was written.
        /// </summary>
        private bool ReadPrebakeFile(int prebakeHash) {
            int loadedPrebakeHash;
            List<PrebakeInstInfo> prebakeInstInfos;
            if (ReadPrebakeFile(out loadedPrebakeHash, out prebakeInstInfos)) {
                if (loadedPrebakeHash != prebakeHash) {
                    return false;
                }

                for (int i = 0; i < prebakeInstInfos.Count; i++) {
                    var prebakeInstInfo = prebakeInstInfos[i];

                    for (int j = 0; j < prebakeInstInfo.ChartRects.Count; j++) {
                        SetInstanceChartPackedBoundingRect_private(i, j, prebakeInstInfo.ChartRects[j]);
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Bake systems are rebuilt on every run because GenerateBakeSystems resets native bake
        /// state; only chart packing and its outputs are reused from the cache. Always returns
        /// true.
        /// </summary>
        private bool Prebake() {
            var sw = new Stopwatch();
            sw.Start();

            Status = "Generating bake systems";

            GenerateBakeSystems();

            var prebakeHash = GetPrebakeHash();
            

            bool regenPrebake = false;
            
            if (!ReadPrebakeFile(prebakeHash)) {
                regenPrebake = true;
            }
           

            if (regenPrebake) {
                Status = "Packing bake systems charts";

                // One packing task per bake system; they run in parallel and WaitAll blocks until
                // all finish.
                int bakeSystemCount = GetBakeSystemCount_private();

                {
                    var tasks = new List<Task>(bakeSystemCount);
                    Enumerable.Range(0, bakeSystemCount).ForEach(idx => {
                        tasks.Add(Task.Run(
                            () => {
                                // Each parallel packing task runs inside its own
                                // TalrolinMirrorThreadScope.
                                using (new TalrolinMirrorThreadScope()) {
                                    PackBakeSystemCharts_private(idx, ChartsPadding);
                                }
                            }
                        ));
                    });

                    Task.WaitAll(tasks.ToArray());
                }

                // Runs after packing so the UVs use the freshly packed rectangles; on a cache hit
                // the rectangles restored by ReadPrebakeFile are used instead.
                BakeUVs_private();

                Status = "Generating albedo and emissive textures";

                for (int i = 0; i < bakeSystemCount; i++) {
                    GenerateAlbedoAndEmissiveTextures_private(i, EmissivityScale);
                }

                Status = "Creating bake input systems";
                // Only the file name is passed, so "C:/x/scene.Lightmap" gives the prefix
                // "scene.Lightmap".
                CreateBakeInputSystems_private(System.IO.Path.GetFileName(lightmapFilePath));

                // Both files are written from the native instance list after bake systems are
                // assigned, so the texture indices in the lightmap file match the current systems.
                WritePrebakeFile(prebakeHash);
                WriteLightmapFile();

                WriteLightmapUV_private();
            }
            else {
                BakeUVs_private();
            }

            return true;
        }

        /// <summary>
        /// Sends the environment map (or zero), color, intensity and resolution, then every regular
        /// active light, and finally updates visibility buffers and runs the solver. With the flag
        /// set, dominant directional lights are added with light mask generation and direct
        /// lighting disable both off, and both are set on afterwards, whatever they were before.
        /// </summary>
        private void UpdateLighting(bool dominantLightDirectLighting = false) {
            Status = "Inputting lights and environment map";

            SetEnvironmentMap_private(
                envMap != null ? envMap.Handle : IntPtr.Zero,
                EnvColor,
                EnvIntensity,
                EnvResolution
            );

            var lights = CollectLights();
            foreach (var light in lights) {
                if (dominantLightDirectLighting && (light is DominantDirectionalLightComponent)) {
                    light.SetGenerateLightMask(false);
                    light.SetDisableDirectLighting(false);
                }

                AddLight_private(((INativeReference)light).Self);

                if (dominantLightDirectLighting && (light is DominantDirectionalLightComponent)) {
                    light.SetGenerateLightMask(true);
                    light.SetDisableDirectLighting(true);
                }
            }

            Status = "Updating visibility buffers";
            UpdateVisibilityBuffers_private();

            Status = "Running Enlighten solver";
            RunEnlightenSolver_private();
        }

        /// <summary>
        /// Runs precompute, registers the probe positions, prebakes and bakes direct and indirect
        /// probe lighting, then fills coefficients. It returns false only when Precompute fails;
        /// the result of Prebake is not checked.
        /// </summary>
        public bool BakeProbeSet(Vector3[] positions, out float[] coefficients) {
            coefficients = null;

            if (!Precompute()) {
                return false;
            }

            Status = "Creating probe set";

            // The array is pinned so the garbage collector cannot move it while native code reads
            // through the pointer; the pin is released right after the call.
            var handleToPinned = GCHandle.Alloc(positions, GCHandleType.Pinned);
            var positionsPtr = handleToPinned.AddrOfPinnedObject();
            CreateProbeSet_private(positionsPtr, positions.Length, EnvResolution);
            handleToPinned.Free();

            Prebake();

            var sw = new Stopwatch();
            sw.Start();

            UpdateLighting(true);

            Status = "Baking probe set direct";
            BakeProbeSetDirect_private();

            Status = "Baking probe set indirect";
            BakeProbeSetIndirect_private();

            sw.Stop();
            
            Status = "Composing probe set outputs";

            // Nine coefficients for each of three channels per probe: 4 positions give 4 * 9 * 3 =
            // 108 floats.
            coefficients = new float[positions.Length * 9 * 3];
            Array.Clear(coefficients, 0, coefficients.Length);

            // Pinned the same way so native code can write into the managed array directly.
            var handleToCoefficients = GCHandle.Alloc(coefficients, GCHandleType.Pinned);
            var coefficientsPtr = handleToCoefficients.AddrOfPinnedObject();
            ComposeProbeSetOutputs_private(Direct, Indirect, coefficientsPtr);
            handleToCoefficients.Free();

            return true;
        }

        /// <summary>
        /// Returns false when Precompute fails; otherwise runs Prebake, lighting setup and the
        /// chosen passes. With Direct 0, Indirect 1 and FinalGather on, it bakes indirect, direct,
        /// visibility and final gather; with Direct 1 and Indirect 0 it bakes direct and
        /// visibility, plus AO when AmbientOcclusion is above zero.
        /// </summary>
        public bool DoBake() {
            if (!Precompute()) {
                return false;
            }

            Prebake();

            var sw = new Stopwatch();
            sw.Start();

            UpdateLighting();
            
            // Final gather is active only when requested and indirect lighting is enabled.
            var fg = FinalGather && Indirect > 0;

            if (fg || (Indirect > 0f)) {
                Status = "Baking indirect";
                BakeIndirect_private();
            }

            if (fg || (Direct > 0f)) {
                Status = "Baking direct";
                BakeDirect_private();
            }
            if (AmbientOcclusion > 0f) {
                Status = "Baking ambient occlusion";
                BakeAO_private();
            }

            // Visibility is baked on every run, whatever the other settings.
            Status = "Baking visibility";
            BakeVisibility_private();

            if (fg) {
                Status = "Baking final gather";
                BakeFinalGather_private();
            }

            sw.Stop();

            return true;
        }
        #endregion

        #region Native Reference

        /// <summary>
        /// Native object pointer; zero once CloseHandle has destroyed the object, which makes
        /// GetLiveSelf throw.
        /// </summary>
        [Ixtarex.Templates.TemplateIgnore(true)]
        private IntPtr self;
        private bool disposed;
        /// <summary>
        /// When false, CloseHandle leaves the native object alone and the handle is not zeroed.
        /// </summary>
        private bool autoDestroy = true;

        [Ixtarex.Templates.TemplateIgnore(true)]
        IntPtr INativeReference.Self {
            get { return self; }
        }

        /// <summary>
        /// Raised only from an explicit Dispose, before the native handle is closed.
        /// </summary>
        protected event Action Disposing;

        /// <summary>
        /// Stores the handle; with autoDestroy false the finalizer is suppressed at once.
        /// </summary>
        protected void InitSelf(IntPtr _self, bool autoDestroy = true) {
            self = _self;
            this.autoDestroy = autoDestroy;

            if (!autoDestroy) {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Destroys the native object at most once and zeroes the handle, so later wrapper calls
        /// fail with ObjectDisposedException.
        /// </summary>
        private void CloseHandle() {
            if ((self != IntPtr.Zero) && autoDestroy) {
                LightmapComponent_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Suppresses the finalizer after disposing, so the warning in the finalizer only appears
        /// for objects that were never disposed.
        /// </summary>
        void IDisposable.Dispose() {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose() {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// The disposed flag makes repeated calls return early; Disposing fires only when called
        /// from Dispose.
        /// </summary>
        protected virtual void Dispose2(bool disposing) {
            if (disposed) {
                return;
            }

            if (disposing) {
                Disposing?.Invoke();
            }

            CloseHandle();
            disposed = true;
        }

        /// <summary>
        /// Writes a warning to the console when the object reaches finalization without having been
        /// disposed.
        /// </summary>
        ~LightmapComponent() {
            Console.WriteLine("WARNING: Object of type LightmapComponent was not disposed");
        }

        /// <summary>
        /// Virtual and called from the constructor, so an override runs before the derived
        /// constructor body.
        /// </summary>
        protected virtual void ConstructNative() {
            InitSelf(LightmapComponent_Construct(), true);
        }

        /// <summary>
        /// Returns the live native handle or throws ObjectDisposedException naming the entry point
        /// that was about to be called; the name is used only for the message.
        /// </summary>
        private IntPtr GetLiveSelf(string entryPoint) {
            var handle = ((INativeReference)this).Self;
            if (handle == IntPtr.Zero) {
                throw new ObjectDisposedException("LightmapComponent", "Failed to call " + entryPoint + ". LightmapComponent is disposed.");
            }

            return handle;
        }

        /// <summary>
        /// Write-only; it reads the handle directly instead of through GetLiveSelf, so it does not
        /// check for disposal.
        /// </summary>
        protected IntPtr Owner_private {
            set { LightmapComponent_SetOwner_private(((INativeReference)this).Self, value); }
        }

        protected void SetOutputFilePath_private(string outputFilePath) {
            LightmapComponent_SetOutputFilePath_private(GetLiveSelf("LightmapComponent_SetOutputFilePath_private"), outputFilePath);
        }

        /// <summary>
        /// Directory holding precompute.bin and prebake.bin; the native string is copied into a
        /// managed string as ANSI text.
        /// </summary>
        public string GetCacheDirPath() {
            return Marshal.PtrToStringAnsi(LightmapComponent_GetCacheDirPath(GetLiveSelf("LightmapComponent_GetCacheDirPath")));
        }

        protected void BeginAssignLightmap_private(string lightmapFilePath) {
            LightmapComponent_BeginAssignLightmap_private(GetLiveSelf("LightmapComponent_BeginAssignLightmap_private"), lightmapFilePath);
        }

        protected void AssignLightmap_private(IntPtr snc, int renderData, IntPtr irradiance, IntPtr directional, int uvOffset, int uvCount) {
            LightmapComponent_AssignLightmap_private(GetLiveSelf("LightmapComponent_AssignLightmap_private"), snc, renderData, irradiance, directional, uvOffset, uvCount);
        }

        protected void EndAssignLightmap_private() {
            LightmapComponent_EndAssignLightmap_private(GetLiveSelf("LightmapComponent_EndAssignLightmap_private"));
        }

        protected void ResetPrecompute_private() {
            LightmapComponent_ResetPrecompute_private(GetLiveSelf("LightmapComponent_ResetPrecompute_private"));
        }

        protected void ClearCache_private() {
            LightmapComponent_ClearCache_private(GetLiveSelf("LightmapComponent_ClearCache_private"));
        }

        protected bool ValidateLicense_private() {
            return LightmapComponent_ValidateLicense_private(GetLiveSelf("LightmapComponent_ValidateLicense_private"));
        }

        protected bool ValidateUV_private(IntPtr meshComponent, string path, int strictnessLevel) {
            return LightmapComponent_ValidateUV_private(GetLiveSelf("LightmapComponent_ValidateUV_private"), meshComponent, path, strictnessLevel);
        }

        public bool GetSkipMeshWithBadUV() {
            return LightmapComponent_GetSkipMeshWithBadUV(GetLiveSelf("LightmapComponent_GetSkipMeshWithBadUV"));
        }

        public void SetSkipMeshWithBadUV([MarshalAs(UnmanagedType.U1)] bool value) {
            LightmapComponent_SetSkipMeshWithBadUV(GetLiveSelf("LightmapComponent_SetSkipMeshWithBadUV"), value);
        }

        protected int CreateInstances_private(IntPtr meshComponent, string path, float outputPixelSize, float clusterSize) {
            return LightmapComponent_CreateInstances_private(GetLiveSelf("LightmapComponent_CreateInstances_private"), meshComponent, path, outputPixelSize, clusterSize);
        }

        protected void CreatePrecomputedInstance_private(IntPtr meshComponent, int partIdx, string path, int systemIdx) {
            LightmapComponent_CreatePrecomputedInstance_private(GetLiveSelf("LightmapComponent_CreatePrecomputedInstance_private"), meshComponent, partIdx, path, systemIdx);
        }

        protected void PackGeometry_private(int geometryIdx) {
            LightmapComponent_PackGeometry_private(GetLiveSelf("LightmapComponent_PackGeometry_private"), geometryIdx);
        }

        protected int CreateSystems_private(int targetNumPixels, float maxDistanceInPixelUnits, float clusterSize, int irradianceBudget, int irradianceQuality, float backFaceTolerance, int environmentResolution, int samplesPerCluster) {
            return LightmapComponent_CreateSystems_private(GetLiveSelf("LightmapComponent_CreateSystems_private"), targetNumPixels, maxDistanceInPixelUnits, clusterSize, irradianceBudget, irradianceQuality, backFaceTolerance, environmentResolution, samplesPerCluster);
        }

        protected void CreatePrecomputedSystems_private(int systemCount) {
            LightmapComponent_CreatePrecomputedSystems_private(GetLiveSelf("LightmapComponent_CreatePrecomputedSystems_private"), systemCount);
        }

        protected void CreateProbeSet_private(IntPtr positions, int count, int environmentResolution) {
            LightmapComponent_CreateProbeSet_private(GetLiveSelf("LightmapComponent_CreateProbeSet_private"), positions, count, environmentResolution);
        }

        protected void PackSystems_private() {
            LightmapComponent_PackSystems_private(GetLiveSelf("LightmapComponent_PackSystems_private"));
        }

        protected bool CalculateSystemsDependencies_private(float rayOriginsPerPixelArea) {
            return LightmapComponent_CalculateSystemsDependencies_private(GetLiveSelf("LightmapComponent_CalculateSystemsDependencies_private"), rayOriginsPerPixelArea);
        }

        protected void ClusterSystems_private() {
            LightmapComponent_ClusterSystems_private(GetLiveSelf("LightmapComponent_ClusterSystems_private"));
        }

        protected void LightPrecomputeSystems_private() {
            LightmapComponent_LightPrecomputeSystems_private(GetLiveSelf("LightmapComponent_LightPrecomputeSystems_private"));
        }

        protected void CreateRayOriginPositions_private() {
            LightmapComponent_CreateRayOriginPositions_private(GetLiveSelf("LightmapComponent_CreateRayOriginPositions_private"));
        }

        protected int GetInstanceCount_private() {
            return LightmapComponent_GetInstanceCount_private(GetLiveSelf("LightmapComponent_GetInstanceCount_private"));
        }

        protected string GetInstancePath_private(int instIdx) {
            return Marshal.PtrToStringAnsi(LightmapComponent_GetInstancePath_private(GetLiveSelf("LightmapComponent_GetInstancePath_private"), instIdx));
        }

        protected int GetInstanceBakeSystem_private(int instIdx) {
            return LightmapComponent_GetInstanceBakeSystem_private(GetLiveSelf("LightmapComponent_GetInstanceBakeSystem_private"), instIdx);
        }

        protected int GetInstancePartIdx_private(int instIdx) {
            return LightmapComponent_GetInstancePartIdx_private(GetLiveSelf("LightmapComponent_GetInstancePartIdx_private"), instIdx);
        }

        protected int GetInstanceVertexCount_private(int instIdx) {
            return LightmapComponent_GetInstanceVertexCount_private(GetLiveSelf("LightmapComponent_GetInstanceVertexCount_private"), instIdx);
        }

        protected int GetInstanceSystemIdx_private(int instIdx) {
            return LightmapComponent_GetInstanceSystemIdx_private(GetLiveSelf("LightmapComponent_GetInstanceSystemIdx_private"), instIdx);
        }

        protected int GetInstanceChartCount_private(int instIdx) {
            return LightmapComponent_GetInstanceChartCount_private(GetLiveSelf("LightmapComponent_GetInstanceChartCount_private"), instIdx);
        }

        /// <summary>
        /// The native call writes the rectangle through a pointer to a local struct, which is safe
        /// to pass because locals do not move.
        /// </summary>
        protected unsafe AxisBox2 GetInstanceChartPackedBoundingRect_private(int instIdx, int chartIdx) {
            var handle = GetLiveSelf("LightmapComponent_GetInstanceChartPackedBoundingRect_private");
            var rect = default(AxisBox2);
            LightmapComponent_GetInstanceChartPackedBoundingRect_private(handle, instIdx, chartIdx, (IntPtr)(&rect));
            return rect;
        }

        /// <summary>
        /// Native code reads the rectangle through a pointer to the parameter's own copy.
        /// </summary>
        protected unsafe void SetInstanceChartPackedBoundingRect_private(int instIdx, int chartIdx, AxisBox2 packedBoundingRect) {
            var handle = GetLiveSelf("LightmapComponent_SetInstanceChartPackedBoundingRect_private");
            LightmapComponent_SetInstanceChartPackedBoundingRect_private(handle, instIdx, chartIdx, (IntPtr)(&packedBoundingRect));
        }

        protected int GetSystemCount_private() {
            return LightmapComponent_GetSystemCount_private(GetLiveSelf("LightmapComponent_GetSystemCount_private"));
        }

        protected unsafe Vector3 GetInstancePosition_private(IntPtr meshComponent, int partIdx) {
            var handle = GetLiveSelf("LightmapComponent_GetInstancePosition_private");
            var position = default(Vector3);
            LightmapComponent_GetInstancePosition_private(handle, meshComponent, partIdx, (IntPtr)(&position));
            return position;
        }

        protected void ResetBake_private() {
            LightmapComponent_ResetBake_private(GetLiveSelf("LightmapComponent_ResetBake_private"));
        }

        protected void CreateAtlasMeshes_private([MarshalAs(UnmanagedType.U1)] bool breakChartOnMaterialBoundary) {
            LightmapComponent_CreateAtlasMeshes_private(GetLiveSelf("LightmapComponent_CreateAtlasMeshes_private"), breakChartOnMaterialBoundary);
        }

        protected int CreateBakeSystem_private(int size, [MarshalAs(UnmanagedType.U1)] bool inputOnly, float pushOff, float aoDistance, int aoQuality, float aoCullingThreshold, int maxAntialiasingSamples, int maxLightSamples, int postProcessingFilterSize, float backFaceTolerance, int finalGatherQuality, [MarshalAs(UnmanagedType.U1)] bool finalGatherPostFiltering) {
            return LightmapComponent_CreateBakeSystem_private(GetLiveSelf("LightmapComponent_CreateBakeSystem_private"), size, inputOnly, pushOff, aoDistance, aoQuality, aoCullingThreshold, maxAntialiasingSamples, maxLightSamples, postProcessingFilterSize, backFaceTolerance, finalGatherQuality, finalGatherPostFiltering);
        }

        /// <summary>
        /// The color is passed by pointer to a copy held in this call's parameter.
        /// </summary>
        protected unsafe void AssignInstancesToBakeSystem_private(IntPtr meshComponent, int bakeSystemIdx, float weight, Color transparencyColor) {
            var handle = GetLiveSelf("LightmapComponent_AssignInstancesToBakeSystem_private");
            LightmapComponent_AssignInstancesToBakeSystem_private(handle, meshComponent, bakeSystemIdx, weight, (IntPtr)(&transparencyColor));
        }

        protected void SplitBakeSystem_private(int bakeSystemIdx, int targetCount) {
            LightmapComponent_SplitBakeSystem_private(GetLiveSelf("LightmapComponent_SplitBakeSystem_private"), bakeSystemIdx, targetCount);
        }

        protected int GetBakeSystemCount_private() {
            return LightmapComponent_GetBakeSystemCount_private(GetLiveSelf("LightmapComponent_GetBakeSystemCount_private"));
        }

        protected void PackBakeSystemCharts_private(int bakeSystemIdx, int padding) {
            LightmapComponent_PackBakeSystemCharts_private(GetLiveSelf("LightmapComponent_PackBakeSystemCharts_private"), bakeSystemIdx, padding);
        }

        protected void BakeUVs_private() {
            LightmapComponent_BakeUVs_private(GetLiveSelf("LightmapComponent_BakeUVs_private"));
        }

        protected void RestoreUVs_private() {
            LightmapComponent_RestoreUVs_private(GetLiveSelf("LightmapComponent_RestoreUVs_private"));
        }

        protected void GenerateAlbedoAndEmissiveTextures_private(int bakeSystemIdx, float emissivityScale) {
            LightmapComponent_GenerateAlbedoAndEmissiveTextures_private(GetLiveSelf("LightmapComponent_GenerateAlbedoAndEmissiveTextures_private"), bakeSystemIdx, emissivityScale);
        }

        protected void CreateBakeInputSystems_private(string outputPrefix) {
            LightmapComponent_CreateBakeInputSystems_private(GetLiveSelf("LightmapComponent_CreateBakeInputSystems_private"), outputPrefix);
        }

        protected void AddLight_private(IntPtr lc) {
            LightmapComponent_AddLight_private(GetLiveSelf("LightmapComponent_AddLight_private"), lc);
        }

        /// <summary>
        /// Like the rectangle setters, the color travels as a pointer to the parameter copy; the
        /// texture is passed as its native handle.
        /// </summary>
        protected unsafe void SetEnvironmentMap_private(IntPtr texture, Color envColor, float intensity, int resolution) {
            var handle = GetLiveSelf("LightmapComponent_SetEnvironmentMap_private");
            LightmapComponent_SetEnvironmentMap_private(handle, texture, (IntPtr)(&envColor), intensity, resolution);
        }

        protected void UpdateVisibilityBuffers_private() {
            LightmapComponent_UpdateVisibilityBuffers_private(GetLiveSelf("LightmapComponent_UpdateVisibilityBuffers_private"));
        }

        protected void RunEnlightenSolver_private() {
            LightmapComponent_RunEnlightenSolver_private(GetLiveSelf("LightmapComponent_RunEnlightenSolver_private"));
        }

        protected void BakeIndirect_private() {
            LightmapComponent_BakeIndirect_private(GetLiveSelf("LightmapComponent_BakeIndirect_private"));
        }

        protected void BakeDirect_private() {
            LightmapComponent_BakeDirect_private(GetLiveSelf("LightmapComponent_BakeDirect_private"));
        }

        protected void BakeFinalGather_private() {
            LightmapComponent_BakeFinalGather_private(GetLiveSelf("LightmapComponent_BakeFinalGather_private"));
        }

        protected void BakeAO_private() {
            LightmapComponent_BakeAO_private(GetLiveSelf("LightmapComponent_BakeAO_private"));
        }

        protected void BakeVisibility_private() {
            LightmapComponent_BakeVisibility_private(GetLiveSelf("LightmapComponent_BakeVisibility_private"));
        }

        protected void BakeProbeSetDirect_private() {
            LightmapComponent_BakeProbeSetDirect_private(GetLiveSelf("LightmapComponent_BakeProbeSetDirect_private"));
        }

        protected void BakeProbeSetIndirect_private() {
            LightmapComponent_BakeProbeSetIndirect_private(GetLiveSelf("LightmapComponent_BakeProbeSetIndirect_private"));
        }

        protected void WriteLightmapUV_private() {
            LightmapComponent_WriteLightmapUV_private(GetLiveSelf("LightmapComponent_WriteLightmapUV_private"));
        }

        /// <summary>
        /// Both vectors are passed as pointers to this call's own parameter copies.
        /// </summary>
        protected unsafe void ComposeLightmapImages_private(string lightmapFolder, string outputPath, float direct, float indirect, [MarshalAs(UnmanagedType.U1)] bool finalGather, float ambientOcclusion, Vector3 dominantLightDirection, Vector3 dominantLightIntensity, IntPtr chartRects, int chartCount) {
            var handle = GetLiveSelf("LightmapComponent_ComposeLightmapImages_private");
            LightmapComponent_ComposeLightmapImages_private(handle, lightmapFolder, outputPath, direct, indirect, finalGather, ambientOcclusion, (IntPtr)(&dominantLightDirection), (IntPtr)(&dominantLightIntensity), chartRects, chartCount);
        }

        protected bool ComposeProbeSetOutputs_private(float direct, float indirect, IntPtr coefficients) {
            return LightmapComponent_ComposeProbeSetOutputs_private(GetLiveSelf("LightmapComponent_ComposeProbeSetOutputs_private"), direct, indirect, coefficients);
        }

        #endregion

        #region Native Imports

        /// <summary>
        /// Library name the runtime resolves with its usual platform naming rules when the first
        /// import is called.
        /// </summary>
        const string NativeLibrary = "nativeengine";

        /// <summary>
        /// Every import uses cdecl; string parameters use the default DllImport marshalling, which
        /// is ANSI.
        /// </summary>
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_Destruct(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr LightmapComponent_Construct();

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_SetOwner_private(IntPtr self, IntPtr gameObjectOwner);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_SetOutputFilePath_private(IntPtr self, string outputFilePath);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr LightmapComponent_GetCacheDirPath(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_BeginAssignLightmap_private(IntPtr self, string lightmapFilePath);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_AssignLightmap_private(IntPtr self, IntPtr snc, int renderData, IntPtr irradiance, IntPtr directional, int uvOffset, int uvCount);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_EndAssignLightmap_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_ResetPrecompute_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_ClearCache_private(IntPtr self);

        /// <summary>
        /// Booleans cross the boundary as a single byte, matching the U1 marshalling on both
        /// returns and parameters.
        /// </summary>
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool LightmapComponent_ValidateLicense_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool LightmapComponent_ValidateUV_private(IntPtr self, IntPtr meshComponent, string path, int strictnessLevel);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool LightmapComponent_GetSkipMeshWithBadUV(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_SetSkipMeshWithBadUV(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LightmapComponent_CreateInstances_private(IntPtr self, IntPtr meshComponent, string path, float outputPixelSize, float clusterSize);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_CreatePrecomputedInstance_private(IntPtr self, IntPtr meshComponent, int partIdx, string path, int systemIdx);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_PackGeometry_private(IntPtr self, int geometryIdx);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LightmapComponent_CreateSystems_private(IntPtr self, int targetNumPixels, float maxDistanceInPixelUnits, float clusterSize, int irradianceBudget, int irradianceQuality, float backFaceTolerance, int environmentResolution, int samplesPerCluster);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_CreatePrecomputedSystems_private(IntPtr self, int systemCount);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_CreateProbeSet_private(IntPtr self, IntPtr positions, int count, int environmentResolution);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_PackSystems_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool LightmapComponent_CalculateSystemsDependencies_private(IntPtr self, float rayOriginsPerPixelArea);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_ClusterSystems_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_LightPrecomputeSystems_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_CreateRayOriginPositions_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LightmapComponent_GetInstanceCount_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr LightmapComponent_GetInstancePath_private(IntPtr self, int instIdx);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LightmapComponent_GetInstanceBakeSystem_private(IntPtr self, int instIdx);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LightmapComponent_GetInstancePartIdx_private(IntPtr self, int instIdx);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LightmapComponent_GetInstanceVertexCount_private(IntPtr self, int instIdx);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LightmapComponent_GetInstanceSystemIdx_private(IntPtr self, int instIdx);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LightmapComponent_GetInstanceChartCount_private(IntPtr self, int instIdx);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_GetInstanceChartPackedBoundingRect_private(IntPtr self, int instIdx, int chartIdx, IntPtr ret);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_SetInstanceChartPackedBoundingRect_private(IntPtr self, int instIdx, int chartIdx, IntPtr packedBoundingRect);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LightmapComponent_GetSystemCount_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_GetInstancePosition_private(IntPtr self, IntPtr meshComponent, int partIdx, IntPtr ret);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_ResetBake_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_CreateAtlasMeshes_private(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool breakChartOnMaterialBoundary);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LightmapComponent_CreateBakeSystem_private(IntPtr self, int size, [MarshalAs(UnmanagedType.U1)] bool inputOnly, float pushOff, float aoDistance, int aoQuality, float aoCullingThreshold, int maxAntialiasingSamples, int maxLightSamples, int postProcessingFilterSize, float backFaceTolerance, int finalGatherQuality, [MarshalAs(UnmanagedType.U1)] bool finalGatherPostFiltering);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_AssignInstancesToBakeSystem_private(IntPtr self, IntPtr meshComponent, int bakeSystemIdx, float weight, IntPtr transparencyColor);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_SplitBakeSystem_private(IntPtr self, int bakeSystemIdx, int targetCount);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LightmapComponent_GetBakeSystemCount_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_PackBakeSystemCharts_private(IntPtr self, int bakeSystemIdx, int padding);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_BakeUVs_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_RestoreUVs_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_GenerateAlbedoAndEmissiveTextures_private(IntPtr self, int bakeSystemIdx, float emissivityScale);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_CreateBakeInputSystems_private(IntPtr self, string outputPrefix);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_AddLight_private(IntPtr self, IntPtr lc);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_SetEnvironmentMap_private(IntPtr self, IntPtr texture, IntPtr envColor, float intensity, int resolution);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_UpdateVisibilityBuffers_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_RunEnlightenSolver_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_BakeIndirect_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_BakeDirect_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_BakeFinalGather_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_BakeAO_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_BakeVisibility_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_BakeProbeSetDirect_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_BakeProbeSetIndirect_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_WriteLightmapUV_private(IntPtr self);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LightmapComponent_ComposeLightmapImages_private(IntPtr self, string lightmapFolder, string outputPath, float direct, float indirect, [MarshalAs(UnmanagedType.U1)] bool finalGather, float ambientOcclusion, IntPtr dominantLightDirection, IntPtr dominantLightIntensity, IntPtr chartRects, int chartCount);

        /// <summary>
        /// Returns the native success flag; BakeProbeSet ignores it and returns true once the call
        /// completes.
        /// </summary>
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool LightmapComponent_ComposeProbeSetOutputs_private(IntPtr self, float direct, float indirect, IntPtr coefficients);

        #endregion
    }
}
