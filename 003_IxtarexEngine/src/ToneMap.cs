/*
 * Post-process pass that maps the rendered image through a tone-map material and blits it into the
 * output target. The material is loaded as the technique named after ToneMapType, and it is
 * reloaded whenever that type changes or the material reports a data change. Each PostProcess call
 * refreshes the material's parameters from exposure, bloom, dirt lens and color correction before
 * the blit. Exposure and bloom come from sibling components on the same GameObject, which are
 * looked up lazily and cached.
 */
namespace Ixtarex.Engine
{
    using System;
    using Ixtarex.Templates;
    using System.ComponentModel;
    using Ixtarex.Util;
    using Ixtarex.Sequences;

    [Scriptable]
    [KeepInHeadlessMode(false)]
    [Component("Graphics/Post Process/ToneMap")]
    public class ToneMap : Component, IPostProcess, IDisposable
    {
        public enum ToneMapTypes
        {
            Linear,
            Filmic,
            Reinhard,
            Hable,
            Compare,
        };

        ColorAdjustParameters colorAdjustParameters;

        [Category("000.Tone Map")]
        public ToneMapTypes ToneMapType
        {
            get
            {
                return toneMapType;
            }
            set
            {
                // Only a real change reloads the material, because reloading disposes the current
                // one.
                if (toneMapType != value)
                {
                    toneMapType = value;
                    UpdateMaterials();
                }
            }
        }
        ToneMapTypes toneMapType;

        // Color correct
        [Category("010.Color Correction")]
        public bool ColorCorrectEnabled { get; set; }

        [EnabledIf("ColorCorrectEnabled")]
        [Category("010.Color Correction")]
        public Vector3 ColorCorrectBlackPoint { get; set; }

        [EnabledIf("ColorCorrectEnabled")]
        [Category("010.Color Correction")]
        public Vector3 ColorCorrectWhitePoint { get; set; }

        [EnabledIf("ColorCorrectEnabled")]
        [Category("010.Color Correction")]
        public float ColorCorrectSaturation { get; set; }


        // Basic Exposure
        [Category("020.Basic Exposure")]
        public static bool BasicExposure { get; set; }
        [Category("020.Basic Exposure")]
        public static float BasicExposureValue { get; set; }

        // Dirt Lens
        [Category("040.Dirt Lens")]
        public bool DirtLensEnable { get; set; }

        [EnabledIf("DirtLensEnable")]
        [Category("040.Dirt Lens")]
        public float DirtLensIntensity { get; set; }

        [EnabledIf("DirtLensEnable")]
        [Category("040.Dirt Lens")]
        [FileName("Textures", "*.tga")]
        public string DirtLensTextureFile
        {
            get
            {
                return dirtLensTexturePath;
            }
            set
            {
                if (dirtLensTexturePath != value)
                {
                    dirtLensTexturePath = value;
                    LoadDirtLensTexture();
                    if (dirtLensTexture != null)
                        dirtLensTexture.Filter = TextureFilter.Linear;
                }
            }
        }
        protected string dirtLensTexturePath = "";

        public ToneMap()
        {
            // The field starts as Linear, the enum default, so assigning Hable here goes through
            // the setter and loads a material.
            ToneMapType = ToneMapTypes.Hable;
            ColorCorrectEnabled = true;
            ColorCorrectBlackPoint = new Vector3(0.0f, 0.0f, 0.0f);
            ColorCorrectWhitePoint = new Vector3(1.0f, 1.0f, 1.0f);
            ColorCorrectSaturation = 1.0f;

            DirtLensIntensity = 1.0f;
            // The field is set directly, bypassing the setter, so no texture is loaded here;
            // OnCreate loads it.
            dirtLensTexturePath = "3d/VFX/FX_Textures/fx_screendust_00.tga";
            DirtLensEnable = true;

            colorAdjustParameters = new ColorAdjustParameters
            {
                BlackPoint = ColorCorrectBlackPoint,
                WhitePoint = ColorCorrectWhitePoint,
                Saturation = ColorCorrectSaturation
            };

            UpdateMaterials();
        }

        public string RenderLayer => "";

        Texture dirtLensTexture;

        Material tonemapMaterial;

        private void material_DataChanged()
        {
            UpdateMaterials();
        }

        /// <summary>
        /// DisposeMaterial unsubscribes the old material before it is released, so a disposed
        /// material never calls back into this component.
        /// </summary>
        private void UpdateMaterials()
        {
            // Load material
            DisposeMaterial();

            UpdateToneMapMaterial();

            // Subscribe to data changed
            tonemapMaterial.DataChanged += material_DataChanged;
        }

        private void UpdateToneMapMaterial()
        {
            // The technique name is the enum name as text, for example "Hable".
            Material material = Material.FromFile("PostProcess/ToneMap.bdae", string.Format("{0}", ToneMapType));

            // The new material is loaded before the old one is disposed and replaced.
            DisposeMaterial();

            tonemapMaterial = material;
        }

        public void PostProcess(RenderTarget source, RenderTarget target, RenderInfo renderInfo, int pass)
        {
            // The BasicExposure modifier chooses between the fixed exposure value and the exposure
            // computed by the ExposureComponent.
            tonemapMaterial.TechniqueModifiers["BasicExposure"].Enabled = BasicExposure;
            if (BasicExposure)
            {
                tonemapMaterial.GetParameter("basicExposureValue").SetValue(BasicExposureValue);
            }
            else
            {
                ExposureComponent.UpdateExposure(source, renderInfo);
                Material.GetGlobalParameter("exposureCompensation").SetValue(ExposureComponent.GetEffectiveCompensation(renderInfo));
                Material.GetGlobalParameter("exposureTexture").SetValue(ExposureComponent.GetLuminanceTexture(renderInfo));
            }

            if (BloomComponent?.Active ?? false)
            {
                BloomComponent.UpdateBloom(source, renderInfo);

                var index = 0;
                // Bloom textures are bound to blur0, blur1 and so on, in the order the Bloom
                // returns them.
                foreach (Texture texture in BloomComponent.GetBloomTextures(renderInfo))
                {
                    tonemapMaterial.GetParameter($"blur{index}").SetValue(texture);
                    index++;
                }
            }

            var bloomActive = BloomComponent != null && BloomComponent.Active;
            // With no active bloom the NoBloom modifier is enabled and no bloom textures or
            // intensity are set.
            tonemapMaterial.TechniqueModifiers["NoBloom"].Enabled = !bloomActive;

            if (bloomActive)
            {
                tonemapMaterial.GetParameter("bloomIntensity").SetValue(BloomComponent.Intensity);
            }

            // The dirt lens contributes only when it is enabled and bloom is active; otherwise its
            // intensity is 0.
            tonemapMaterial.GetParameter("dirtLensIntensity")
                .SetValue(DirtLensEnable && (BloomComponent?.Active ?? false) ? DirtLensIntensity : 0.0f);
            tonemapMaterial.GetParameter("dirtLensTexture").SetValue(dirtLensTexture);

            UpdateColorAdjustParameters();

            // Color correction is sent as scale = white − black and offset = black; the default
            // points give scale (1,1,1) and offset 0, and disabling correction sends the same
            // neutral values.
            tonemapMaterial.GetParameter("colorCorrectScale")
                .SetValue(ColorCorrectEnabled ? colorAdjustParameters.WhitePoint - colorAdjustParameters.BlackPoint : new Vector3(1.0f, 1.0f, 1.0f));
            tonemapMaterial.GetParameter("colorCorrectOffset")
                .SetValue(ColorCorrectEnabled ? colorAdjustParameters.BlackPoint : new Vector3(0.0f, 0.0f, 0.0f));
            tonemapMaterial.GetParameter("colorCorrectSaturation")
                .SetValue(ColorCorrectEnabled ? colorAdjustParameters.Saturation : 1.0f);
            // Targets wider than about 16:9 are pillarboxed; for example, 2560×1080 has ratio
            // 2.37, so width = 1080 × 1.78 = 1922.4 and dx = (2560 − 1922.4) / 2 = 318.8, and the
            // image lands at x 318, width 1922. Narrower targets use their full width.
            float targetAspectRatio = 1.78f;
            float sourceAspectRatio = (float)target.Width / target.Height;
            float width = target.Width;
            float dx = 0.0f;
            if (sourceAspectRatio > targetAspectRatio)
            {
                width = target.Height * targetAspectRatio;
                dx = (target.Width - width) / 2.0f;
            }

            // The source rectangle uses the render size from renderInfo, not the source texture's
            // size.
            target.BlitTexture(source.ColorTexture, new RectInt(0, 0, renderInfo.Width, renderInfo.Height), new RectInt((int)dx, 0, (int)width, target.Height), tonemapMaterial, BlitTextureOptions.None);
        }

        ExposureComponent exposureComponent;
        public ExposureComponent ExposureComponent
        {
            get
            {
                // A cached component that is no longer Created is dropped and looked up again on
                // the GameObject.
                if (exposureComponent != null && !exposureComponent.Created)
                    exposureComponent = null;
                if (exposureComponent == null)
                    exposureComponent = GameObject.GetComponent<ExposureComponent>();
                return exposureComponent;
            }
        }

        BloomComponent bloomComponent;
        public BloomComponent BloomComponent
        {
            get
            {
                if (bloomComponent != null && !bloomComponent.Created)
                    bloomComponent = null;
                if (bloomComponent == null)
                    bloomComponent = GameObject.GetComponent<BloomComponent>();
                return bloomComponent;
            }
        }

        private void UpdateColorAdjustParameters()
        {
            colorAdjustParameters = new ColorAdjustParameters
            {
                BlackPoint = ColorCorrectBlackPoint,
                WhitePoint = ColorCorrectWhitePoint,
                Saturation = ColorCorrectSaturation
            };

            // Each active adjuster receives the previous result, so the adjustments stack in
            // enumeration order, starting from this component's own settings.
            foreach (var adjuster in World.EnumerateActiveComponents<IColorAdjuster>())
                colorAdjustParameters = adjuster.ApplyColorAdjustParameters(colorAdjustParameters);
        }

        /// <summary>
        /// Returns the world delta time while stopped and the application delta time during play.
        /// </summary>
        private Time GetTime()
        {
            if (World.PlayMode == PlayMode.Stopped)
                return World.DeltaTime;
            else
                return GameApplication.Instance.ApplicationDeltaTime;
        }

        /// <summary>
        /// False once the material has been disposed, for example after OnDestroy.
        /// </summary>
        public virtual bool PostProcessEnabled => tonemapMaterial != null;
        public virtual int PostProcessPassCount => 1;

        public virtual void DisposeMaterial()
        {
            if (tonemapMaterial != null)
            {
                tonemapMaterial.DataChanged -= material_DataChanged;
                tonemapMaterial.Dispose();
                tonemapMaterial = null;
            }
        }

        private void LoadDirtLensTexture()
        {
            // Any previous texture is disposed first; an empty path leaves no texture loaded.
            if (dirtLensTexture != null)
            {
                dirtLensTexture.Dispose();
                dirtLensTexture = null;
            }

            if (!string.IsNullOrEmpty(dirtLensTexturePath))
                dirtLensTexture = Texture.FromFile(dirtLensTexturePath);
        }

        protected override void OnCreate()
        {
            LoadDirtLensTexture();
        }

        protected override void OnDestroy()
        {
            // OnDestroy releases only the material; the dirt lens texture is released by Dispose.
            base.OnDestroy();

            DisposeMaterial();
        }

        public virtual void Dispose()
        {
            DisposeMaterial();
            dirtLensTexture?.Dispose();
            dirtLensTexture = null;
        }


        [Browsable(false)] [TemplateIgnore(true)] public float WhitePoint { get; set; }
    }

}
