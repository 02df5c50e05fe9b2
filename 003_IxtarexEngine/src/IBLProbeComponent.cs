using System;
using System.ComponentModel;
using Ixtarex.Aspects;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Represents a base environment map component.
    /// </summary>
    public abstract class IBLProbeComponent : VolumeComponent, IDisposable
    {

        [Browsable( false )]
        public Texture EnvMap
        {
            get
            {
                return envMap;
            }
            set
            {
                if ( envMap != value )
                {
                    // The probe owns its texture. Assigning a different texture disposes the old
                    // one, so a texture must not be shared between probes.
                    envMap?.Dispose();
                    envMap = null;
                    envMap = value;
                    if ( envMap != null )
                    {
                        envMap.Filter = TextureFilter.Linear;
                    }
                }
            }
        }
        Texture envMap = null;

        protected string envMapPath = String.Empty;

        /// <summary>
        /// The always-false condition makes the attributed properties read-only in the editor.
        /// </summary>
        private bool False => false;

        
        /// <summary>
        /// Returns the environment map average color. Set by default to white.
        /// </summary>
        [EnabledIf( nameof( False ) )]
        public Color EnvMapAverageColor { get; set; } = Color.White;

        /// <summary>
        /// Returns the environment map path
        /// </summary>
        [FileName( "DDS Cube Map", "*.dds" )]
        [EnabledIf( nameof( False ) )]
        public string EnvMapPath
        {
            get
            {
                return envMapPath;
            }
            set
            {
                if ( envMapPath != value )
                {
                    envMapPath = value;
                    // Inactive probes defer loading until OnActivate.
                    if ( Active )
                    {
                        LoadEnvMap();
                    }
                }
            }
        }

        /// <summary>
        /// Return the size of an environment map
        /// </summary>
        public int EnvMapSize { get; set; } = 256;

        /// <summary>
        /// Return the supersampling order, usefull for cross-filtering
        /// </summary>
        public int EnvMapSupersamplingOrder { get; set; } = 2;

        /// <summary>
        ///  Return panorama lat long format image path
        /// </summary>
        [FileName( "DDS Equirectangular Panorama", "*.dds" )]
        [Category( "External Source" )]
        public string PanoramaPath { get; set; }

        /// <summary>
        /// Not yet implented 
        /// </summary>
        [Browsable( false )]
        public override float TransitionLength { get; set; }

        /// <summary>
        /// Remove the Env. map from memory
        /// </summary>
        public void Dispose()
        {
            envMap?.Dispose();
            envMap = null;
        }

        /// <summary>
        /// Load the Env. map and register this probe in the IBLManager
        /// </summary>
        public override void OnActivate()
        {
            // Registration happens before loading, so the manager may briefly hold a probe whose
            // EnvMap is still null.
            World.IBLManager?.RegisterProbe( this );
            LoadEnvMap();
        }

        /// <summary>
        /// Unregister this probe from the IBLManager
        /// </summary>
        public override void OnDeactivate()
        {
            World.IBLManager?.UnregisterProbe( this );
        }


        /// <summary>
        /// Load the environment map from a file path, overrides any existing maps
        /// </summary>
        public void LoadEnvMap()
        {
            // In low-end mode only the global probe loads a map, and it reads a sibling file with
            // a ".low.dds" extension instead.
            if ( !IBLManagerComponent.LowEndMode || IsGlobalProbe() )
            {
                string path = !IBLManagerComponent.LowEndMode ? envMapPath : System.IO.Path.ChangeExtension( envMapPath, ".low.dds" );

                // A missing file keeps the current map unchanged rather than clearing it.
                if ( GlfStream.Exists( path ) )
                {
                    // The old map is released before the new file is loaded, so the EnvMap setter
                    // sees null and does not dispose it a second time.
                    envMap?.Dispose();
                    envMap = null;

                    EnvMap = Texture.FromFile( path, Texture.CreateOptions.MipmapLevelsLimit );
                }
            }
        }

        /// <summary>
        /// Return true if this probe component is a global probe
        /// </summary>
        public bool IsGlobalProbe()
        {
            return this is IBLGlobalProbeComponent;
        }

    }
}
