using System.ComponentModel;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Tag that gathers the meshes it claims into one bake system of the lightmapper, baked with
    /// these settings (the counterpart of TagLightmapIgnoreComponent).
    /// </summary>
    [Component("Graphics/Lightmap/Tag Lightmap")]
    [EditorOnly]
    [KeepInHeadlessMode(false)]
    public class TagLightmapComponent : BaseTagLightmapComponent
    {
        /// <summary>
        /// Lightmap size in texels.
        /// </summary>
        [Category("Bake System")]
        public int Size { get; set; } = 256;

        /// <summary>
        /// More than one splits the bake system into that many lightmaps.
        /// </summary>
        [Category("Bake System")]
        public int LightmapCount { get; set; } = 1;

        /// <summary>
        /// The meshes light others but get no lightmap of their own.
        /// </summary>
        [Category("Bake System")]
        public bool InputOnly { get; set; }

        [Category("Bake System")]
        public float PushOff { get; set; }

        [Category("Ambient Occlusion")]
        public float AODistance { get; set; }

        [Category("Ambient Occlusion")]
        public int AOQuality { get; set; }

        [Category("Ambient Occlusion")]
        public float AOCullingThreshold { get; set; }

        [Category("Sampling")]
        public int MaxAntialiasingSamples { get; set; } = 1;

        [Category("Sampling")]
        public int MaxLightSamples { get; set; } = 1;

        [Category("Sampling")]
        public int PostProcessingFilterSize { get; set; }

        [Category("Sampling")]
        public float BackFaceTolerance { get; set; }

        [Category("Final Gather")]
        public int FinalGatherQuality { get; set; }

        [Category("Final Gather")]
        public bool FinalGatherPostFiltering { get; set; }
    }
}
