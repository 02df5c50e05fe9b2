/*
 * Turns a named performance setting and its value into changes on engine-wide static state:
 * post-processing, shaders, shadows, textures, animation, menus, threading and audio.
 * ApplyPerformanceOption hands the pair to one category method after another until one reports
 * that it recognized the name, and throws if none does. Most values go through Convert with the
 * invariant culture, so numeric text parses the same under any locale. List-valued settings are
 * space-separated strings. Screen-dependent settings rely on the helper methods at the end, which
 * read display size and density from PlatformInfo.
 */
using System;
using System.Globalization;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    public class PerformanceOptionApplierComponent : Component
    {
        /// <summary>
        /// Categories are tried in this fixed order and the first one that returns true stops the
        /// search. A category that returns false for a name it owns lets the name fall through to
        /// the exception, as renderTargetPixelFormat does when its value fails to parse.
        /// </summary>
        public virtual void ApplyPerformanceOption(string setting, object value)
        {
            if (TryApplyGraphicsSettings(setting, value))
                return;
            if (TryApplyAnimationSettings(setting, value))
                return;
            if (TryApplyMenuSettings(setting, value))
                return;
            if (TryApplyGeneralSettings(setting, value))
                return;
            if (TryApplyCPUSettings(setting, value))
                return;
            if (TryApplyAudioSettings(setting, value))
                return;
            throw new ArgumentException(String.Format("Performance setting {0} doesn't exist", setting));
        }

        private bool TryApplyGraphicsSettings(string setting, object value)
        {
            switch (setting)
            {
                case "disableColorTablePostProcess":
                    // The setting disables the effect, so its boolean is inverted before it is
                    // stored as an enabled flag.
                    ColorTablePostProcessComponent.GlobalEnabled = !Convert.ToBoolean(value);
                    return true;
                case "renderTargetSizeScale":
                    PostProcessManager.RenderTargetSizeScale = Convert.ToSingle(value, CultureInfo.InvariantCulture);
                    return true;
                case "renderTargetCount":
                    PostProcessManager.RenderTargetCount = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    return true;

                // Returns true even on a tablet, where nothing is changed, so the name still
                // counts as recognized and does not reach the exception.
                case "dpiPhone":
                    // The DPI is either phone or tablet for every platform, so only one is present in an asset
                    if (!IsTablet())
                    {
                        // For example, a value of 320 on a device whose DensityDpi is 480 gives a
                        // scale of 0.667. On a 240 dpi device the ratio is 1.33, which
                        // ConvertDpiToScale caps at 1.0.
                        var dpi = ConvertDpiToScale(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                        GameApplication.Instance.SetScreenScale(dpi);
                    }
                    return true;

                case "dpiTablet":
                    if (IsTablet())
                    {
                        var dpi = ConvertDpiToScale(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                        GameApplication.Instance.SetScreenScale(dpi);
                    }
                    return true;

                // A false value changes nothing, so any scale already set through
                // renderTargetSizeScale stays in place. When both settings are applied, whichever
                // runs later decides the final scale.
                case "dynamicRenderTargetSizeScale":
                    if (Convert.ToBoolean(value))
                    {
                        PostProcessManager.RenderTargetSizeScale = CalculateDynamicRenderTargetScale();
                    }
                    return true;
                case "renderTargetPixelFormat":
                    try
                    {
                        // Parsing ignores case. A non-string value becomes null through as, and
                        // Enum.Parse then throws. Unknown names also throw. Either exception is
                        // caught and reported as false.
                        PostProcessManager.RenderTargetPixelFormat = (PixelFormat)Enum.Parse(typeof(PixelFormat), value as string, true);
                    }
                    catch
                    {
                        return false;
                    }
                    return true;
                case "enableShadowMap":
                    ShadowMapComponent.EnableShadowMap = Convert.ToBoolean(value);
                    return true;
                case "enableBlobShadows":
                    BlobShadowManagerComponent.EnableBlobShadows = Convert.ToBoolean(value);
                    return true;
                case "disableUseSampler2DShadow":
                    ShadowMapComponent.UseSampler2DShadow = !Convert.ToBoolean(value);
                    return true;
                // For example, a value of 2 first stores 2. Because that is above zero, "lowres"
                // is added to the default DLC features, and if that feature is active the count
                // drops to 1.
                case "skipMipmapLevelCount":
                    TexturePolicySelector.SkipMipmapLevelCount = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    // If the extra texture definition was not copied to the device, we will skip the demanded texture size by
                    // adding the feature to the default dlc feature (these will be initialized before reading the profile).
                    if (TexturePolicySelector.SkipMipmapLevelCount > 0)
                    {
                        GameApplication.Instance.AddDefaultDLCFeatures("lowres");
                        if (GameApplication.Instance.HasActiveDLCFeature("lowres"))
                            --TexturePolicySelector.SkipMipmapLevelCount;
                    }
                    return true;
                // When true, the LOW_END_1TEXTURE define is used if the "shader-lowend" DLC
                // feature is active, and LOW_END otherwise. When false, an active "shader-lowend"
                // feature still forces low-end mode. Only without that feature are both defines
                // removed and the stencil outline restored.
                case "lowEndMaterial":
                    if (Convert.ToBoolean(value))
                    {
                        GameApplication.Instance.AddDefaultDLCFeatures("shader-lowend");
                        if (GameApplication.Instance.HasActiveDLCFeature("shader-lowend"))
                            ColladaFactory.AddShaderDefine("LOW_END_1TEXTURE");
                        else
                            ColladaFactory.AddShaderDefine("LOW_END");
                        IBLManagerComponent.LowEndMode = true;
                        LightmapComponent.LowEndMode = true;
                        OutlineManagerComponent.RenderTech = OutlineManagerComponent.OutlineRenderTech.ViewDependent;
                    }
                    else
                    {
                        if (GameApplication.Instance.HasActiveDLCFeature("shader-lowend"))
                        {
                            ColladaFactory.AddShaderDefine("LOW_END_1TEXTURE");
                            IBLManagerComponent.LowEndMode = true;
                            LightmapComponent.LowEndMode = true;
                            OutlineManagerComponent.RenderTech = OutlineManagerComponent.OutlineRenderTech.ViewDependent;
                        }
                        else
                        {
                            ColladaFactory.RemoveShaderDefine("LOW_END");
                            ColladaFactory.RemoveShaderDefine("LOW_END_1TEXTURE");
                            IBLManagerComponent.LowEndMode = false;
                            LightmapComponent.LowEndMode = false;
                            OutlineManagerComponent.RenderTech = OutlineManagerComponent.OutlineRenderTech.Stencil;
                        }
                    }
                    return true;

                case "lowEndSpecular":
                    if (Convert.ToBoolean(value))
                        ColladaFactory.AddShaderDefine("LOW_END_SPECULAR");
                    else
                        ColladaFactory.RemoveShaderDefine("LOW_END_SPECULAR");
                    return true;

                // A value such as "A B" adds both A and B. A null or non-string value yields an
                // empty array, so no define is added.
                case "addShaderDefine":
                    // Currently supports just one define, but support more automatically anyway
                    var definesToAdd = ParseShaderDefines(value as string);
                    for (int i = 0; i < definesToAdd.Length; ++i)
                        ColladaFactory.AddShaderDefine(definesToAdd[i]);
                    return true;

                case "removeShaderDefine":
                    // Currently supports just one define, but support more automatically anyway
                    var definesToRemove = ParseShaderDefines(value as string);
                    for (int i = 0; i < definesToRemove.Length; ++i)
                        ColladaFactory.RemoveShaderDefine(definesToRemove[i]);
                    return true;

                case "enableBasicExposure":
                    ToneMap.BasicExposure = Convert.ToBoolean(value);
                    return true;
                case "basicExposureValue":
                    ToneMap.BasicExposureValue = Convert.ToSingle(value, CultureInfo.InvariantCulture);
                    return true;
                case "enableBloom":
                    BloomComponent.Enable = Convert.ToBoolean(value);
                    return true;
                case "enableStencil":
                    RenderTarget.StencilEnabled = Convert.ToBoolean(value);
                    return true;
                // The value is read as name/count pairs. For example, "trees 1 rocks 2" sets trees
                // to 1 and rocks to 2. A trailing name without a count is ignored, and a pair
                // whose count is not an integer is skipped.
                case "skipLodByPresetName":
                    var presetNamedAndLod = SplitByWhiteSpace(value as string);
                    for (int i = 0; (i + 1) < presetNamedAndLod.Length; i += 2)
                    {
                        var name = presetNamedAndLod[i];
                        int skipLod;
                        if (Int32.TryParse(presetNamedAndLod[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out skipLod))
                            LODPresetComponent.SkipLodByPreset[name] = skipLod;
                    }
                    return true;
                case "enablePostProcessDepthUsage":
                    PostProcessManager.EnableDepthTextureUsage = Convert.ToBoolean(value);
                    return true;

                case "anisotropicFiltering":
                    // The value goes through double and is then narrowed to float.
                    Texture.DefaultAnisotropy = (float)Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    return true;

                case "exposureSkipFrame":
                    Exposure.SkipFrame = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                    return true;
            }
            return false;
        }

        private bool TryApplyAudioSettings(string setting, object value)
        {
            switch (setting)
            {
                // The parse is case-sensitive. If it fails, level holds the enum's default value,
                // which is still stored. The (string) cast requires the value to be a string.
                case "audioDeviceLevel":
                    VoxManager.DeviceLevel level;
                    Enum.TryParse((string)value, out level);
                    VoxManager.deviceLevel = level;
                    return true;
            }
            return false;
        }

        private bool TryApplyAnimationSettings(string setting, object value)
        {
            switch (setting)
            {
                case "enableHardwareSkinning":
                    MeshComponent.EnableHardwareSkinning = Convert.ToBoolean(value);
                    return true;
                case "animationStreamingCacheSizeKb":
                    // We need a way to set the anim cache size before the streaming has been initialized, so this setting is outside animation options
                    GameApplication.Instance.AnimationStreamingCacheSizeKb = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    return true;
                // Accepted without any effect, so the name does not reach the exception. CC_Tags
                // below is handled the same way.
                case "pruneSkeleton":
                    return true;
            }
            return false;
        }

        private bool TryApplyMenuSettings(string setting, object value)
        {
            switch (setting)
            {
                case "lowResMenu":
                    MenuManager.UseLowResMenu = Convert.ToBoolean(value);
                    return true;
                // One value sets the glyph texture size on both SWFComponent and MenuManager.
                // FontScale below does the same for the font scale.
                case "GlyphTextureCacheSize":
                    var glyphTextureCacheSize = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    SWFComponent.GlyphTextureSize = glyphTextureCacheSize;
                    MenuManager.GlyphTextureSize = glyphTextureCacheSize;
                    return true;
                case "BitmapTextureCacheSize":
                    SWFComponent.BitmapTextureSize = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    return true;
                case "FontScale":
                    var fontScale = (float)Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    SWFComponent.GlobalFontScale = fontScale;
                    MenuManager.FontScale = fontScale;
                    return true;
                case "InvertAlignmentRTL":
                    MenuManager.InvertAlignmentRTL = Convert.ToBoolean(value);
                    return true;
            }
            return false;
        }

        private bool TryApplyGeneralSettings(string setting, object value)
        {
            switch (setting)
            {
                // Entries are split on spaces only. Tokens made entirely of other whitespace, such
                // as tabs, are skipped, and the rest are trimmed before they are added.
                case "excludedLoadingLayers":
                    var excludedLayers = SplitByWhiteSpace(value as string);
                    for (int i = 0; i < excludedLayers.Length; ++i)
                    {
                        var layerName = excludedLayers[i];
                        if (!String.IsNullOrWhiteSpace(layerName))
                            World.GlobalExcludeLayers.Add(layerName.Trim());
                    }
                    return true;
                // The thread count is 3 on Win32 and the core count minus one elsewhere, clamped
                // to the range 1 to 3. For example, 8 cores gives 7, which becomes 3, and 1 core
                // gives 0, which becomes 1. A false value changes nothing.
                case "multithreadedAnimations":
                    if (Convert.ToBoolean(value))
                    {
                        int newCpuNumCores =
                            (PlatformInfo.CurrentPlatform == PlatformInfo.PlatformType.Win32) ?
                            3 :
                            GameOptionManager.DeviceCPUNumCores - 1;
                        int numGlitchCpu = newCpuNumCores;
                        numGlitchCpu = GameMath.Min(numGlitchCpu, 3);
                        GameApplication.Instance.SetMinNumGlitchCPUThreads(GameMath.Max(1, numGlitchCpu));
                    }
                    return true;
                case "multithreadedPhysics":
                    PhysicsComponent.PhysicsMultithreaded = Convert.ToBoolean(value);
                    return true;
                case "AnimationCullerEnabled":
                    AnimationCullerComponent.AnimationCullerEnabled = Convert.ToBoolean(value);
                    return true;
                case "AnimationCullerLowEndDevice":
                    AnimationCullerComponent.AnimationCullerLowEndDevice = Convert.ToBoolean(value);
                    return true;
                case "CC_Tags":
                    return true;
            }
            return false;
        }

        private bool TryApplyCPUSettings(string setting, object value)
        {
            switch (setting)
            {
                // Unlike most settings, this conversion uses the current culture.
                case "ThreadPoolSize":
                    GameApplication.ThreadPoolSize = Convert.ToInt32(value);
                    return true;

            }
            return false;
        }

        /// <summary>
        /// A null value returns an empty array instead of throwing. Only the space character
        /// separates entries.
        /// </summary>
        private string[] SplitByWhiteSpace(string value)
        {
            if (value == null)
                return new string[0];
            return value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private string[] ParseShaderDefines(string value)
        {
            return SplitByWhiteSpace(value);
        }

        /// <summary>
        /// The scale is the density minus 0.5, times 2, divided by the sum of the horizontal and
        /// vertical pixels per inch. For example, 480 dpi on a 1080x1920 px, 2.7x4.8 in screen
        /// gives 959/800 = 1.199, which is capped to 1.0. A 2560 px wide screen at a scale of 0.9
        /// would be 2304 px wide, so the scale becomes 1920/2560 = 0.75. The method is virtual so
        /// that subclasses can override it.
        /// </summary>
        protected virtual float CalculateDynamicRenderTargetScale()
        {
            float scale = 1;

            var screenPixelWidth = PlatformInfo.ScreenPixelWidth;
            var screenPixelHeight = PlatformInfo.ScreenPixelHeight;
            var screenInchWidth = PlatformInfo.ScreenInchWidth;
            var screenInchHeight = PlatformInfo.ScreenInchHeight;
            scale = ((PlatformInfo.DensityDpi - 0.5f) * 2) /
                ((screenPixelWidth / screenInchWidth + screenPixelHeight / screenInchHeight));

            if (screenPixelWidth * scale > 1920.0f)
                scale = 1920.0f / screenPixelWidth;
            if (scale > 1.0f)
                scale = 1.0f;
            return scale;
        }

        private bool IsTablet()
        {
            var screenInchWidth = PlatformInfo.ScreenInchWidth;
            var screenInchHeight = PlatformInfo.ScreenInchHeight;
            // This is the screen diagonal in inches. For example, a 2.7x4.8 in screen gives 5.51,
            // so it is a phone, and a 6x8 in screen gives 10, so it is a tablet.
            var scale = GameMath.Sqrt(screenInchWidth * screenInchWidth + screenInchHeight * screenInchHeight);

            // Set this to the average screen size, thus every device with display bigger than 6,5'' will be considered tablet
            return scale > 6.5f;
        }

        private float ConvertDpiToScale(int dpi)
        {
            // This is the ratio of the requested dpi to the device dpi, capped at 1.0, so the
            // screen scale is never increased above 1.
            return GameMath.Min((float) dpi / (float) PlatformInfo.DensityDpi, 1.0f);
        }
    }
}
