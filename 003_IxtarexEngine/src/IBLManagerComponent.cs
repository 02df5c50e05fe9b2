/*
 * Picks the environment map used for image-based lighting each frame and publishes it through
 * global material parameters. Probes register and unregister themselves here, and the single
 * global probe is kept apart from the list of local probes. OnRender finds the probes that
 * influence the camera or POI position and weights up to K of them. When more than one is
 * involved, BlendEnvMaps draws them, mip level by mip level, into cube map faces prepared by
 * InitBlendedEnvMapTargets. In LowEndMode the blend material and targets are never created and
 * local probes are never kept, so the global map is always used directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ixtarex.Templates;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Blends between multiple environment maps and applies globally for transparent and opaque objects.
    /// </summary>
    [KeepInHeadlessMode(false)]
    [Component( "Graphics/Lighting/IBL Manager", /* Unique = */ true )]
    public class IBLManagerComponent : Component, IDisposable
    {
        /// <summary>
        /// Chosen by InitBlendedEnvMapTargets from the number of color attachments. BlendEnvMaps
        /// relies on it to index envMapBlendTargets: one target per mip level in
        /// OnePassPerMipmapLevel, two per mip level in TwoPassPerMipmapLevel.
        /// </summary>
        private enum EnvMapBlendMode
        {
            OnePassPerMipmapLevel = 0,
            TwoPassPerMipmapLevel = 1
        }

        /// <summary>
        /// Most probes blended at once: only the K nearest entries get blend weights and shader
        /// slots, and the name arrays below hold K entries each.
        /// </summary>
        private const int K = 3;

        /// <summary>
        /// Filled by the constructor: techniques Blend1 to BlendK, indexed by entry count minus
        /// one, and the per-slot parameter names envMap0 and weight0 upward.
        /// </summary>
        private string[] techniqueNames;
        private string[] envMapParamNames;
        private string[] weightParamNames;

        private EnvMapBlendMode envMapBlendMode = EnvMapBlendMode.TwoPassPerMipmapLevel;
        private int blendedEnvMapSize = 256;
        private List<IBLProbeComponent> Probes = new List<IBLProbeComponent>();
        private Material envMapBlendMaterial;
        private Material.TechniqueModifier posFacesTechMod;
        private Material.TechniqueModifier negFacesTechMod;
        /// <summary>
        /// Per-mip face views over one cube map, rebuilt whenever the size changes; their layout
        /// follows envMapBlendMode.
        /// </summary>
        private List<RenderTarget> envMapBlendTargets = new List<RenderTarget>();
        /// <summary>
        /// Weighted sum of the blended probes' average colors, written by BlendEnvMaps and passed
        /// to ApplyEnvMap right after.
        /// </summary>
        private Color envMapBlendAverageColor;

        /// <summary>
        /// Scaling factor w/c should be applied to the emissivity of objects using IBLs. Given as a multiplier value. Used to compensate the darkening caused by sRGB correction
        /// </summary>
        [Category( "Generation" )]
        public float EmissivityScale { get; set; } = 1.0f;

        /// <summary>
        /// Static, so one setting covers every manager and probe; it is read at construction and at
        /// each probe registration.
        /// </summary>
        public static bool LowEndMode { get; set; } = false;

        /// <summary>
        /// One candidate probe for the current frame: Distance orders the candidates,
        /// InfluenceWeight comes from the probe's influence query, and BlendWeight is filled in by
        /// OnRender before blending.
        /// </summary>
        private class EnvMapBlendEntry
        {
            public IBLProbeComponent Probe;
            public float Distance;
            public float InfluenceWeight;
            public float BlendWeight;

            public EnvMapBlendEntry( IBLProbeComponent probe, float distance, float influenceWeight )
            {
                Probe           = probe;
                Distance        = distance;
                InfluenceWeight = influenceWeight;
                BlendWeight     = 0.0f;
            }
        }

        /// <summary>
        /// Supplies the mipmap count for a given size and the normalization factor derived from an
        /// average color.
        /// </summary>
        static public IEnvMapConfig EnvMapConfig { get; } = new EnvMapConfig();

        /// <summary>
        /// Initializes the IBLManager
        /// </summary>
        public IBLManagerComponent()
        {
            // Skipped in low-end mode, leaving the material, technique modifiers and name arrays
            // null; RegisterProbe then never adds local probes, so OnRender never reaches
            // BlendEnvMaps, which needs them.
            if ( !LowEndMode )
            {
                envMapBlendMaterial = Material.FromFile( "EnvMapBlend.bdae", String.Empty );
                posFacesTechMod     = envMapBlendMaterial.TechniqueModifiers[ "PositiveFaces" ];
                negFacesTechMod     = envMapBlendMaterial.TechniqueModifiers[ "NegativeFaces" ];

                // Must run after the technique modifiers are fetched, since the one-pass branch
                // enables them.
                InitBlendedEnvMapTargets();

                techniqueNames    = new string[ K ];
                envMapParamNames  = new string[ K ];
                weightParamNames  = new string[ K ];

                for ( int i = 0; i < K; ++i )
                {
                    techniqueNames[ i ]    = String.Format( "Blend{0}", i + 1 );
                    envMapParamNames[ i ]  = String.Format( "envMap{0}", i );
                    weightParamNames[ i ]  = String.Format( "weight{0}", i );
                }
            }
        }

        /// <summary>
        /// Disposes any previous targets, then creates a mipmapped RGBA16F cube map of
        /// blendedEnvMapSize and builds render targets that view its faces at each mip level. With
        /// six or more color attachments all faces of a level share one target; otherwise positive
        /// and negative faces get separate targets.
        /// </summary>
        private void InitBlendedEnvMapTargets()
        {
            if ( !LowEndMode )
            {
                foreach ( var target in envMapBlendTargets )
                {
                    target.Dispose();
                }

                envMapBlendTargets.Clear();

                RenderTarget cubeMap = new RenderTarget( blendedEnvMapSize, blendedEnvMapSize, PixelFormat.RGBA16F, DepthFormat.None, RenderTargetOptions.CubeMap | RenderTargetOptions.Mipmaps );
                if ( cubeMap.ColorTexture != null )
                {
                    cubeMap.ColorTexture.Filter = TextureFilter.Linear;
                }

                int numMipMapLevels   = EnvMapConfig.GetMipmapCount( blendedEnvMapSize );
                int numColorAttachments = RenderTarget.MaxColorAttachments;
                if ( numColorAttachments >= 6 )
                {
                    envMapBlendTargets.Capacity = numMipMapLevels;
                    envMapBlendMode             = EnvMapBlendMode.OnePassPerMipmapLevel;
                }
                else
                {
                    envMapBlendTargets.Capacity = 2 * numMipMapLevels;
                    envMapBlendMode             = EnvMapBlendMode.TwoPassPerMipmapLevel;
                }


                // Capacity only preallocates list space; the number of targets actually added
                // below depends on envMapBlendMode alone.
                envMapBlendTargets.Capacity = numColorAttachments >= 6 ? numMipMapLevels : numColorAttachments >= 3 ? 2 * numMipMapLevels : 6 * numMipMapLevels;
                for ( int mipLevel = 0; mipLevel < numMipMapLevels; ++mipLevel )
                {
                    switch ( envMapBlendMode )
                    {
                        case EnvMapBlendMode.OnePassPerMipmapLevel:
                            {
                                // Six faces on one target need six color attachments, which is the
                                // condition that selected this mode.
                                TextureCubeFace[] faces = {
                                    TextureCubeFace.PositiveX, TextureCubeFace.PositiveY, TextureCubeFace.PositiveZ,
                                    TextureCubeFace.NegativeX, TextureCubeFace.NegativeY, TextureCubeFace.NegativeZ
                                };
                                envMapBlendTargets.Add( new RenderTarget( cubeMap, faces, mipLevel ) );
                                
                                // Both face modifiers are left enabled for the single blit of each
                                // level in BlendEnvMaps.
                                posFacesTechMod.Enabled = true;
                                negFacesTechMod.Enabled = true;
                            }
                            break;

                        case EnvMapBlendMode.TwoPassPerMipmapLevel:
                            {
                                // Positive faces land at index 2*mip and negative faces at
                                // 2*mip+1, the layout BlendEnvMaps reads back.
                                TextureCubeFace[] firstFaceGroup  = { TextureCubeFace.PositiveX, TextureCubeFace.PositiveY, TextureCubeFace.PositiveZ };
                                TextureCubeFace[] secondFaceGroup = { TextureCubeFace.NegativeX, TextureCubeFace.NegativeY, TextureCubeFace.NegativeZ };
                                envMapBlendTargets.Add( new RenderTarget( cubeMap, firstFaceGroup, mipLevel ) );
                                envMapBlendTargets.Add( new RenderTarget( cubeMap, secondFaceGroup, mipLevel ) );
                            }
                            break;
                    }
                }

                cubeMap.Dispose();
            }
        }

        /// <summary>
        /// Size of the blended environment map, clamped between 64 and 2048
        /// </summary>
        public int BlendedEnvMapSize
        {
            get { return blendedEnvMapSize; }
            set
            {
                int newSize = value;
                // For example, 5000 becomes 2048 and 10 becomes 64; targets are rebuilt only when
                // the clamped size differs from the current one.
                newSize         = GameMath.Clamp( newSize, 64, 2048 );
                if ( newSize != blendedEnvMapSize )
                {
                    blendedEnvMapSize = newSize;
                    InitBlendedEnvMapTargets();
                }
            }
        }

        /// <summary>
        /// Return the global probe component
        /// </summary>
        [TemplateIgnore( true )]
        private IBLGlobalProbeComponent GlobalProbe { get; set; }

        /// <summary>
        /// Return the point of interest used for blending calculation
        /// </summary>
        public GameObject POI { get; set; }

        /// <summary>
        /// Enable blending for debugging purposes
        /// </summary>
        [TemplateIgnore( true )]
        public bool DebugForceBlend { get; set; }

        /// <summary>
        /// Release all resources
        /// </summary>
        public void Dispose()
        {
            // The technique modifiers come from the blend material, so they are dropped before it
            // is disposed; the null checks cover low-end mode, where nothing was created.
            posFacesTechMod = null;
            negFacesTechMod = null;

            envMapBlendMaterial?.Dispose();
            envMapBlendMaterial = null;

            foreach ( var target in envMapBlendTargets )
            {
                target?.Dispose();
            }

            envMapBlendTargets.Clear();
        }

        /// <summary>
        /// Register a newly active probe, used internally.
        /// </summary>
        /// <param name="probe"></param>
        public void RegisterProbe( IBLProbeComponent probe )
        {
            // Only one global probe is held, and a later registration replaces an earlier one. In
            // low-end mode local probes are ignored, which keeps Probes empty.
            if ( probe is IBLGlobalProbeComponent )
            {
                GlobalProbe = probe as IBLGlobalProbeComponent;
            }
            else if ( !LowEndMode )
            {
                Probes.Add( probe );
            }
        }

        /// <summary>
        /// Unregister a newly inactive probe, used internally
        /// </summary>
        /// <param name="probe"></param>
        public void UnregisterProbe( IBLProbeComponent probe )
        {
            // When the current global probe leaves, the last active global probe in the world
            // takes its place, or null if there is none. A global probe that is not the current
            // one falls through to Probes.Remove, which finds nothing because global probes are
            // never added to Probes.
            if ( probe is IBLGlobalProbeComponent && GlobalProbe == probe )
            {
                var probes = World.Root.AllActiveComponents.OfType<IBLGlobalProbeComponent>();
                GlobalProbe = probes.Any() ? probes.Last() : null;
            }
            else if ( !LowEndMode )
            {
                Probes.Remove( probe );
            }
        }

        /// <summary>
        /// OnRender callback that blends a temporary environment map texture and applies in to the globals as environment map
        /// </summary>
        /// <param name="renderInfo"></param>
        public override void OnRender( RenderInfo renderInfo )
        {
            // Without a usable camera or global probe, the environment map parameter is cleared,
            // with white as the average color.
            if ( renderInfo.Camera == null || renderInfo.Camera.GameObject.IsDisposed() || GlobalProbe == null )
            {
                ApplyEnvMap( null, Color.White );
                return;
            }

            // If there aren't any other probes than blending is unnecessary and the global map can be directly used
            if ( !Probes.Any() )
            {
                ApplyEnvMap( GlobalProbe.EnvMap, GlobalProbe.EnvMapAverageColor );
                return;
            }

            var    camera = renderInfo.Camera;
            // A set POI replaces the camera position for choosing probes; BlendEnvMaps still
            // receives the camera.
            Vector3 point = POI != null ? POI.WorldPosition : camera.GameObject.WorldPosition;

            var entries = new List<EnvMapBlendEntry>();

            {
                // Inner influence takes precedence: if any probe holds the point in its inner
                // region, only those probes are blended and the global probe is left out.
                foreach ( var probe in Probes )
                {
                    float dist;
                    float weight;
                    if ( probe.GetInnerInfluence( point, out dist, out weight ) )
                    {
                        var entry = new EnvMapBlendEntry( probe, dist, weight );
                        entries.Add( entry );
                    }
                }

                if ( !entries.Any() )
                {
                    // Otherwise, probes whose outer region holds the point are used together with
                    // the global probe.
                    foreach ( var probe in Probes )
                    {
                        float dist;
                        float weight;
                        if ( probe.GetOuterInfluence( point, out dist, out weight ) )
                        {
                            var entry = new EnvMapBlendEntry( probe, dist, weight );
                            entries.Add( entry );
                        }
                    }

                    float globalWeight = 0.0f;
                    if ( entries.Any() )
                    {
                        // The global weight is the largest (1 - InfluenceWeight) among the two
                        // nearest outer entries. For example, weights 0.8 and 0.3 give 0.2 and
                        // 0.7, so globalWeight is 0.7. With no outer entries it stays 0.
                        entries.Sort( ( x, y ) => x.Distance.CompareTo( y.Distance ) );
                        float maxWeight = Single.MinValue;

                        int i = 0;
                        foreach ( var entry in entries )
                        {
                            float w = 1 - entry.InfluenceWeight;
                            if ( w > maxWeight )
                            {
                                maxWeight = w;
                            }

                            if ( ++i == 2 )
                            {
                                break;
                            }
                        }

                        globalWeight = maxWeight;
                    }

                    // A distance of Single.MinValue sorts the global entry first in the later
                    // sort, so it is always among the K blended entries.
                    var globalEntry = new EnvMapBlendEntry( GlobalProbe, Single.MinValue, globalWeight );
                    entries.Add( globalEntry );
                }
            }

            // A lone entry (one inner probe, or the global probe alone) is applied as is. This
            // also leaves at least two entries below, so numEntries - 1 in the weight formula is
            // never zero.
            if ( entries.Count == 1 )
            {
                ApplyEnvMap( entries.First().Probe.EnvMap, entries.First().Probe.EnvMapAverageColor );
                return;
            }

            {
                entries.Sort( ( x, y ) => x.Distance.CompareTo( y.Distance ) );

                // Entries past the K nearest keep BlendWeight 0 and are never bound to the shader.
                int numEntries = entries.Count < K ? entries.Count : K;

                float totalInfluence = 0.0f;
                float totalInvInfluence = 0.0f;
                float totalInvWeight = 0.0f;

                for ( int i = 0; i < numEntries; ++i )
                {
                    float entryWeight = entries[ i ].InfluenceWeight;
                    totalInfluence += entryWeight;
                    totalInvInfluence += 1.0f - entryWeight;
                }

                // Each raw weight is (1 - w/totalInfluence)/(n-1) times (1-w)/totalInvInfluence,
                // and the raw weights are then normalized to sum to 1, so a larger InfluenceWeight
                // gets a smaller share. Example with 0.75 and 0.25: both totals are 1, the raw
                // weights are 0.25*0.25=0.0625 and 0.75*0.75=0.5625, their sum is 0.625, and the
                // final weights are 0.1 and 0.9.
                for ( int i = 0; i < numEntries; ++i )
                {
                    float entryWeight  = entries[ i ].InfluenceWeight;
                    
                    float entryInvWeightA = ( 1 - ( entryWeight / totalInfluence ) ) / ( numEntries - 1 );
                    float entryInvWeightB = totalInvInfluence > 0.0f ? ( 1.0f - entryWeight ) / totalInvInfluence : 0.0f;
                    float entryInvWeight  = entryInvWeightA * entryInvWeightB;

                    entries[ i ].BlendWeight = entryInvWeight;

                    totalInvWeight += entryInvWeight;
                }

                // Avoids dividing by zero when every raw weight is zero; the weights then stay
                // zero.
                if ( totalInvWeight == 0.0f )
                {
                    totalInvWeight = 1.0f;
                }

                for ( int i = 0; i < numEntries; ++i )
                {
                    entries[ i ].BlendWeight /= totalInvWeight;
                }

                BlendEnvMaps( entries, camera );
                // The color texture of the first target, the mip-0 view, is handed out as the
                // blended map.
                ApplyEnvMap( envMapBlendTargets.First().ColorTexture, envMapBlendAverageColor );
            }
        }

        /// <summary>
        /// Apply the given envMap texture to all relevant material parameters
        /// </summary>
        /// <param name="envMap">The environment map to apply</param>
        /// <param name="avgColor">The average color of the environment map</param>
        private void ApplyEnvMap( Texture envMap, Color avgColor )
        {
            // Global parameters, so every material reading them sees the same map; the
            // normalization factor is computed by EnvMapConfig from the average color.
            Material.GetGlobalParameter( "envMap" ).SetValue( envMap );
            Material.GetGlobalParameter( "envMapNormFactor" ).SetValue( EnvMapConfig.GetNormalizationFactor( avgColor ) );
        }

        /// <summary>
        /// Blend the main environment map w/ multiple probes based on the associated weights
        /// </summary>
        /// <param name="entries">The list of environment map entries</param>
        /// <param name="camera">The camera being rendered</param>
        private void BlendEnvMaps( List<EnvMapBlendEntry> entries, CameraComponent camera )
        {
            Vector3 point = camera.GameObject.WorldPosition;

            int numEntries = Math.Min( entries.Count, K );
            // Technique BlendN matches the number of bound maps; entries holds at least two here,
            // so the index is 1 or 2.
            string techniqueName = techniqueNames[ numEntries - 1 ];

            envMapBlendAverageColor = Color.Black;

            for ( int i = 0; i < numEntries; ++i )
            {
                envMapBlendMaterial.GetParameter( envMapParamNames[ i ] ).SetValue( entries[ i ].Probe.EnvMap );
                envMapBlendMaterial.GetParameter( weightParamNames[ i ] ).SetValue( entries[ i ].BlendWeight );
                // Because the weights sum to 1, this gives a weighted average of the probes'
                // average colors.
                envMapBlendAverageColor += entries[i].Probe.EnvMapAverageColor * entries[i].BlendWeight;
            }

            envMapBlendMaterial.CurrentTechnique = techniqueName;

            // Generates the mipmaps for the blended environment map
            {
                int numMipMapLevels = EnvMapConfig.GetMipmapCount( blendedEnvMapSize );

                for ( int mipLevel = 0; mipLevel < numMipMapLevels; ++mipLevel )
                {
                    // The current mip level is passed as lod before drawing into that level's
                    // targets.
                    envMapBlendMaterial.GetParameter( "lod" ).SetValue( (float)mipLevel );

                    switch ( envMapBlendMode )
                    {
                        case EnvMapBlendMode.OnePassPerMipmapLevel:
                            {
                                envMapBlendTargets[ mipLevel ].BlitTexture( envMapBlendMaterial, BlitTextureOptions.None );
                            }
                            break;

                        case EnvMapBlendMode.TwoPassPerMipmapLevel:
                            {
                                // Each face modifier is switched on only for the blit into its own
                                // three-face target and switched off right after.
                                posFacesTechMod.Enabled = true;
                                envMapBlendTargets[ mipLevel * 2 + 0 ].BlitTexture( envMapBlendMaterial, BlitTextureOptions.None );
                                posFacesTechMod.Enabled = false;

                                negFacesTechMod.Enabled = true;
                                envMapBlendTargets[ mipLevel * 2 + 1 ].BlitTexture( envMapBlendMaterial, BlitTextureOptions.None );
                                negFacesTechMod.Enabled = false;
                            }
                            break;
                    }
                }
            }
        }
    }
}
