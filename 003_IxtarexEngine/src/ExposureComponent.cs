using System;
using System.Collections.Generic;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Eye adaptation for the tone map: each view's scene luminance is measured into a 1x1 texture
    /// and eased towards the new value over time; Compensation shifts the result in stops.
    /// </summary>
    [Component("Graphics/Post Process/Exposure")]
    public class ExposureComponent : Component
    {
        public float Compensation { get; set; }
        public float AdaptationSpeed { get; set; } = 1.0f;

        /// <summary>
        /// Two targets per view: last frame's luminance and this frame's.
        /// </summary>
        readonly Dictionary<IntPtr, RenderTarget[]> luminance = new Dictionary<IntPtr, RenderTarget[]>(MoreRuntime.IntPtrEqualityComparer);
        Material material;
        bool skipped;

        public void UpdateExposure(RenderTarget source, RenderInfo renderInfo)
        {
            if (material == null)
                material = Material.FromFile("PostProcess/Exposure.bdae", "Luminance");
            RenderTarget[] targets;
            if (!luminance.TryGetValue(renderInfo.ViewId, out targets))
                luminance[renderInfo.ViewId] = targets = new[] {
                    RenderTarget.GetPooledTarget(1, 1, PixelFormat.R16F), RenderTarget.GetPooledTarget(1, 1, PixelFormat.R16F) };

            // With SkipFrame the luminance is measured every other frame only.
            if (Exposure.SkipFrame && (skipped = !skipped))
                return;
            // The newest value is kept in targets[0].
            Array.Reverse(targets);
            float deltaTime = GameApplication.Instance.ApplicationDeltaTime.Seconds;
            material.GetParameter("previousLuminance").SetValue(targets[1].ColorTexture);
            material.GetParameter("adaptation").SetValue(1f - (float)Math.Exp(-deltaTime * AdaptationSpeed));
            targets[0].BlitTexture(source.ColorTexture, material);
        }

        /// <summary>
        /// The scale the compensation gives: two to the power of the stops.
        /// </summary>
        public float GetEffectiveCompensation(RenderInfo renderInfo)
        {
            return (float)Math.Pow(2, Compensation);
        }

        public Texture GetLuminanceTexture(RenderInfo renderInfo)
        {
            RenderTarget[] targets;
            return luminance.TryGetValue(renderInfo.ViewId, out targets) ? targets[0].ColorTexture : null;
        }

        protected override void OnDestroy()
        {
            foreach (var targets in luminance.Values)
                foreach (var target in targets)
                    RenderTarget.ReleasePooledTarget(target);
            luminance.Clear();
            material?.Dispose();
            material = null;
        }
    }

    /// <summary>
    /// The performance option of the exposure pass.
    /// </summary>
    public static class Exposure
    {
        public static bool SkipFrame { get; set; }
    }
}
