using System.Collections.Generic;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    /// <summary>
    /// defines of lod presets for different kind of devices (if we want the resources to be optimized for different target devices)
    /// You still need LODComponents to use the lod preset.
    /// </summary>
    [Component("Graphics/LOD Preset", false)]
    [KeepInHeadlessMode(false)]
    public class LODPresetComponent : Component
    {
		/// <summary>
		/// Shared by all presets and keyed by preset name: how many of the finest levels to skip; a
		/// missing name means none.
		/// </summary>
		public static Dictionary<string, int> SkipLodByPreset = new Dictionary<string, int>();

        public string PresetName { get; set; }

        public int GetNumLods()
        {
            return PresetSettings?.Count ?? 0;
        }
        public  int GetNumSkippedLods()
        {
            int skippedLod = 0;
            // TryGetValue leaves the value at 0 when the name is not present.
            SkipLodByPreset.TryGetValue(PresetName, out skippedLod);

            return skippedLod;
        }

        [FastAccess]
        public List<LODComponent.LodPreset> PresetSettings { get; set; } = new List<LODComponent.LodPreset>();

    }
}
