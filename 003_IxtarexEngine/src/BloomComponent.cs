/*
 * Holds bloom settings and keeps a separate Bloom instance for each view, created on first request
 * and reused afterwards. Each call to UpdateBloom copies the settings into that view's Bloom, runs
 * its Update on the source target, then reads its TailLoss back for display. GetBloomTextures
 * returns the textures of the same per-view instance. OnDestroy disposes every Bloom created so
 * far.
 */
namespace Ixtarex.Engine
{
    using System;
    using System.Collections.Generic;
    using Ixtarex.Templates;
    using System.ComponentModel;
    using Ixtarex.Util;
    using System.Collections.Concurrent;
    using Ixtarex.Aspects;

    [Component("Graphics/Post Process/Bloom")]
    public class BloomComponent : Component
    {
        /// <summary>
        /// Static, so one value is shared by all bloom components; it is read only in OnCreate, so
        /// changing it later leaves existing components as they are.
        /// </summary>
        public static bool Enable { get; set; } = true;

        public float Intensity { get; set; } = 0.5f;
        public float Threshold { get; set; } = 0.2f;
        public float Clamp { get; set; } = 15000.0f;
        [TemplateIgnore(true)]
        public bool Advanced { get; set; }
        [VisibleIf("Advanced")]
        public float Sigma { get; set; } = 1.0f;
        [VisibleIf("Advanced")]
        public float SigmaScale { get; set; } = 1.3f;
        [VisibleIf("Advanced")]
        public BloomSampling Sampling { get; set; } = BloomSampling.DualLinearAuto;
        [VisibleIf("Advanced")]
        [Browsable(true)] public float TailLoss { get; private set; }

        /// <summary>
        /// Keyed by RenderInfo.ViewId, so two views rendering the same object each get their own
        /// bloom state; entries are only removed in OnDestroy.
        /// </summary>
        Dictionary<IntPtr, Bloom> blooms = new Dictionary<IntPtr, Bloom>(MoreRuntime.IntPtrEqualityComparer);

        protected override void OnCreate()
        {
            if (!Enable)
                Enabled = false;
        }

        protected override void OnDestroy()
        {
            foreach (var bloomKV in blooms)
                bloomKV.Value.Dispose();
            blooms.Clear();
        }

        public void UpdateBloom(RenderTarget source, RenderInfo renderInfo)
        {
            Bloom bloom = GetBloom(renderInfo);

            bloom.Threshold        = this.Threshold;
            bloom.Sigma            = this.Sigma;
            bloom.SigmaScale       = this.SigmaScale;
            bloom.Sampling         = this.Sampling;

            bloom.Update(source, renderInfo);

            // TailLoss has a private setter, so this read-back after Update is the only way it
            // changes.
            this.TailLoss = bloom.TailLoss;

            // Clamp is assigned after Update has run, unlike the other settings, which are copied
            // before it.
            bloom.Clamp = this.Clamp;
        }

        public IEnumerable<Texture> GetBloomTextures(RenderInfo renderInfo)
        {
            return GetBloom(renderInfo).GetBloomTextures();
        }

        public Bloom GetBloom(RenderInfo renderInfo)
        {
            // A missing view id gets a new Bloom that is stored before being returned, so later
            // calls for the same view find it.
            if (!blooms.TryGetValue(renderInfo.ViewId, out Bloom bloom))
                blooms[renderInfo.ViewId] = bloom = new Bloom();
            return bloom;
        }
    }
}
