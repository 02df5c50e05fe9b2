/*
 * Chooses which level-of-detail game object is enabled, based on squared distance from the main
 * camera. Thresholds come either from a named LODPresetComponent found among the world's active
 * components, with PresetLodObjects supplying the objects, or from the component's own CustomLods
 * list. A resolved preset takes precedence. At post-start all levels are disabled and one is
 * picked; during play each render reselects, using hysteresis so a level is left for a farther one
 * only beyond its maximum plus hysteresis. Levels below the preset's skip count are never chosen,
 * and outside the editor their meshes are removed at creation.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Finds the LOD level and takes care for enabling/disabling the LOD gameobjects.
	/// </summary>
	[Component("Graphics/LOD", false)]
    [KeepInHeadlessMode(false)]
    public class LODComponent : Component
	{
        /// <summary>
        /// Squared thresholds let SelectLod compare against squared camera distance without a
        /// square root.
        /// </summary>
        public class LodOptimizedInfos
        {
            /// <summary>
            /// The maximum distance of this LOD.
            /// </summary>
            public float MaxDistanceSq { get; set; }  
            
            /// <summary>
            /// The maximum distance of this LOD + the lod hysteresis.
            /// </summary>
            public float MaxDistanceWithHysteresisSq { get; set; }
        }

        public class LodPreset
        {
            [FastAccess]
            protected float maxDistance;
            [FastAccess]
            protected float hysteresis;

            /// <summary>
            /// Called from both setters so the squared values stay in sync; for MaxDistance 10 and
            /// Hysteresis 2 they become 100 and 144.
            /// </summary>
            protected void RecalculateOptimizedLod()
            {
                optimizedInfos.MaxDistanceSq = MaxDistance * MaxDistance;

                float distanceWithHysteresis = MaxDistance + Hysteresis;
                optimizedInfos.MaxDistanceWithHysteresisSq = distanceWithHysteresis * distanceWithHysteresis;
            }

            public LodOptimizedInfos OptimizedInfos { get { return optimizedInfos; } }

            [FastAccess]
            protected LodOptimizedInfos optimizedInfos = new LodOptimizedInfos();

            public float MaxDistance
            {
                get
                {
                    return maxDistance;
                }
                set
                {
                    maxDistance = value;
                    RecalculateOptimizedLod();
                }
            }

            public float Hysteresis
            {
                get
                {
                    return hysteresis;
                }
                set
                {
                    hysteresis = value;
                    RecalculateOptimizedLod();
                }
            }
        }

        public class CustomLodDefinition
        {
            public LODComponent.LodPreset LodPreset
            {
                get; set;
            } = new LodPreset();

            public GameObject LodGO
            {
                get; set;
            }
        }

        public List<CustomLodDefinition> CustomLods
        {
            get;
            set;
        }

        public List<GameObject> PresetLodObjects
        {
            get; set;
        }

        /// <summary>
        /// Resolved lazily: setting LodPresetName marks it dirty and UpdatePreset looks it up; when
        /// no active preset matches, it becomes null and CustomLods are used.
        /// </summary>
        [FastAccess]
        protected LODPresetComponent preset;

        [FastAccess]
        protected bool presetDirty;

        [FastAccess]
        protected string lodPreset;

        public string LodPresetName 
        { 
            get 
            { 
                return lodPreset; 
            } 
            
            set 
            {
                if (lodPreset != value)
                {
                    lodPreset = value;
                    presetDirty = true;
                }
            }
        }

        /// <summary>
        /// -1 means no level is currently selected.
        /// </summary>
        [FastAccess]
        protected int currentLod = -1;

        public int CurrentLod
        {
            get { return currentLod; }
        }

        public virtual int GetNumLods()
        {
            // A resolved preset's count wins even when CustomLods is also set.
            if (preset != null)
            {
                return preset.GetNumLods();
            }
            else
            {
                if (CustomLods != null)
                {
                    return CustomLods.Count;
                }
            }
            return 0;
        }

        /// <summary>
        /// Gets Number of skipped lods. Preset component is able to define thresholds of the lods that should be skipped.
        /// </summary>
        public virtual int GetNumSkippedLods()
        {
            if (preset != null)
            {
                return preset.GetNumSkippedLods();
            }
            return 0;
        }

        public virtual LodOptimizedInfos GetLodInfos(int lod)
        {
            // The Clamp comparison is a range test; an index outside 0 to GetNumLods()-1 yields
            // null.
            if (GameMath.Clamp(lod, 0, GetNumLods() - 1) == lod)
            {
                if (preset != null)
                {
                    return preset.PresetSettings[lod]?.OptimizedInfos ?? null ;
                }
                else
                {
                    if (CustomLods != null)
                    {
                        return CustomLods[lod]?.LodPreset?.OptimizedInfos ?? null;
                    }
                }
            }
            return null;
        }

        public virtual GameObject GetLodGameObject(int lod)
        {
            // When the preset path cannot supply the object (no preset, no list, or index out of
            // range), it falls back to CustomLods.
            if (preset != null && PresetLodObjects != null && GameMath.Clamp(lod, 0, PresetLodObjects.Count - 1) == lod)
            {
                return PresetLodObjects[lod];
            }
            else
            {
                if (CustomLods != null && GameMath.Clamp(lod, 0, GetNumLods() - 1) == lod)
                {
                    return CustomLods[lod]?.LodGO ?? null;
                }
            }
            return null;
        }

        public virtual LODPresetComponent GetLodPreset(string presetName)
        {
            // Returns the first active preset with the given name, or null.
            return this.World.EnumerateActiveComponents<LODPresetComponent>().FirstOrDefault(x => x.PresetName == presetName);
        }

        private void RemoveSkippedLodsMeshes()
        {
            // Skipped levels are never selected, so their mesh components are removed.
            for (int lod = 0; lod < GetNumSkippedLods(); ++lod)
            {
                GameObject lodGO = GetLodGameObject(lod);
                if (lodGO != null)
                {
                    var meshComps = lodGO.AllComponents.OfType<MeshComponent>();
                    foreach (var mc in meshComps)
                    {
                        mc.GameObject.RemoveComponent(mc);
                    }
                }
            }
        }

        protected override void OnCreate()
        {
            // Mesh removal happens only outside the editor, so edited scenes keep every level
            // intact.
            if (!MainLoop.IsEditor)
            {
                UpdatePreset();
                RemoveSkippedLodsMeshes();
            }
        }
        public override void OnPostStart()
        {
            UpdatePreset();
            // Order matters: DisableAllLods also resets currentLod to -1, so SelectLod then takes
            // the first-selection branch and enables exactly one level.
            DisableAllLods();
            SelectLod();
        }

        public override void OnRender(RenderInfo renderInfo)
        {
            if (World.PlayMode == PlayMode.Playing)
            {
                SelectLod();
            }
        }

        public virtual void EnableLod(int lod)
        {
            GameObject lodGO = GetLodGameObject(lod);
            if (lodGO != null)
            {
                lodGO.Enabled = true;
            }
        }

        public virtual void DisableLod(int lod)
        {
            // Clearing currentLod makes the next SelectLod treat this component as having no
            // selection.
            if (currentLod == lod)
                currentLod = -1;

            GameObject lodGO = GetLodGameObject(lod);
            if (lodGO != null)
            {
                lodGO.Enabled = false;
            }
        }

        /// <summary>
        /// Disable all the lod objects. USED ONLY IN START/CREATE
        /// </summary>
        protected void  DisableAllLods()
        {
            for (int lod = 0; lod < GetNumLods(); ++lod)
                DisableLod(lod);
        }

        protected void UpdatePreset()
        {
            if (presetDirty)
            {
                preset = GetLodPreset(lodPreset);
                presetDirty = false;
            }
        }

        /// <summary>
        /// Example with maxima 10, 20, 30 and hysteresis 2: at level 0, distance 11 gives 121, not
        /// above 144, so level 0 stays; distance 13 gives 169, so the upward scan picks level 1
        /// (169 &lt;= 400). Back at distance 9, level 1's 484 is not exceeded, and the downward
        /// scan finds 81 not above 100, so level 0 returns without hysteresis.
        /// </summary>
        protected virtual void SelectLod()
        {
            UpdatePreset();
            int oldLod = CurrentLod;
            int lod = oldLod;
            int nLods = GetNumLods();
            int skippedLods = GetNumSkippedLods();

            // With no levels or no main camera nothing changes, including currentLod.
            if (nLods <= 0 || this.World.MainCamera == null)
                return;

            float distanceSq = (this.World.MainCamera.GameObject.WorldPosition - this.GameObject.WorldPosition).LengthSq;
            if (oldLod >= 0)
            {
                var lodInfos = GetLodInfos(oldLod);
                // A missing info for the old level sends it to the downward scan instead.
                if (lodInfos != null && lodInfos.MaxDistanceWithHysteresisSq < distanceSq)
                {
                    lod = nLods - 1;
                    // Upward scan: first farther level whose maximum covers the distance, else the
                    // last level.
                    for (int i = GameMath.Min(oldLod + 1, nLods) ; i < nLods; i++)
                    {
                        var lodInfo = GetLodInfos(i);
                        if (lodInfo != null && distanceSq <= lodInfo.MaxDistanceSq)
                        {
                            lod = i;
                            break;
                        }
                    }
                }
                else
                {
                    lod = 0;
                    // Downward scan: the first lower level whose maximum is exceeded means the
                    // level just above it; if none is exceeded, level 0.
                    for (int i = oldLod - 1; i >= 0; i--)
                    {
                        var lodInfo = GetLodInfos(i);
                        if (lodInfo != null && distanceSq > lodInfo.MaxDistanceSq)
                        {
                            lod = i + 1;
                            break;
                        }
                    }
                }

                // Levels below the skip count are replaced by the first allowed level.
                lod = GameMath.Max(skippedLods, lod);

                if (oldLod != lod)
                {
                    // DisableLod resets currentLod to -1 here, but it is overwritten with the new
                    // level below.
                    DisableLod(oldLod);
                    EnableLod(lod);
                }
            }
            else
            {
                // First selection: the nearest level whose maximum covers the distance, or the
                // farthest level when none does.
                lod = nLods - 1;
                for (int i = 0; i < nLods; i++)
                {
                    var lodInfo = GetLodInfos(i);
                    if (lodInfo != null && distanceSq <= lodInfo.MaxDistanceSq)
                    {
                        lod = i;
                        break;
                    }
                }

                lod = GameMath.Max(skippedLods, lod);

                EnableLod(lod);
            }

            currentLod = lod;
        }
	}
}
