using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Engine
{
    /// <summary>
    /// DualLinear blurs each level with one linear tap on each side (two texels); DualLinearAuto
    /// takes as many taps as cover three sigmas.
    /// </summary>
    public enum BloomSampling
    {
        DualLinear,
        DualLinearAuto,
    }

    /// <summary>
    /// One view's bloom: the bright parts of the source, clamped, blurred into a chain of
    /// half-size levels whose blur grows by SigmaScale per level.
    /// </summary>
    public class Bloom : IDisposable
    {
        const int LevelCount = 5;

        public float Threshold { get; set; }
        public float Sigma { get; set; } = 1.0f;
        public float SigmaScale { get; set; } = 1.3f;
        public float Clamp { get; set; } = float.MaxValue;
        public BloomSampling Sampling { get; set; }

        /// <summary>
        /// The largest share of a level's Gaussian that falls outside its taps in the last update.
        /// </summary>
        public float TailLoss { get; private set; }

        readonly List<RenderTarget> levels = new List<RenderTarget>();
        Material material;

        public void Update(RenderTarget source, RenderInfo renderInfo)
        {
            if (material == null)
                material = Material.FromFile("PostProcess/Bloom.bdae", "Blur");
            AllocateLevels(Math.Max(1, renderInfo.Width), Math.Max(1, renderInfo.Height));

            Texture input = source.ColorTexture;
            float tailLoss = 0;
            for (int i = 0; i < levels.Count; i++)
            {
                float sigma = Sigma * (float)Math.Pow(SigmaScale, i);
                int taps = Sampling == BloomSampling.DualLinearAuto ? Math.Max(1, (int)Math.Ceiling(1.5f * sigma)) : 1;
                tailLoss = Math.Max(tailLoss, GaussianTail(2 * taps, sigma));

                // Only the first level keeps the bright part; later levels blur what it kept.
                material.GetParameter("threshold").SetValue(i == 0 ? Threshold : 0f);
                material.GetParameter("clamp").SetValue(Clamp);
                material.GetParameter("sigma").SetValue(sigma);
                material.GetParameter("taps").SetValue(taps);
                levels[i].BlitTexture(input, material);
                input = levels[i].ColorTexture;
            }
            TailLoss = tailLoss;
        }

        public IEnumerable<Texture> GetBloomTextures()
        {
            return levels.Select(l => l.ColorTexture);
        }

        void AllocateLevels(int width, int height)
        {
            if (levels.Count > 0 && levels[0].Width == Math.Max(1, width / 2) && levels[0].Height == Math.Max(1, height / 2))
                return;
            ReleaseLevels();
            for (int i = 1; i <= LevelCount; i++)
                levels.Add(RenderTarget.GetPooledTarget(Math.Max(1, width >> i), Math.Max(1, height >> i), PostProcessManager.RenderTargetPixelFormat));
        }

        void ReleaseLevels()
        {
            foreach (var level in levels)
                RenderTarget.ReleasePooledTarget(level);
            levels.Clear();
        }

        /// <summary>
        /// The share of a Gaussian of this sigma beyond ± radius: 1 - erf(radius / (sigma √2)).
        /// </summary>
        static float GaussianTail(float radius, float sigma)
        {
            double x = radius / (sigma * Math.Sqrt(2));
            // Abramowitz and Stegun 7.1.26, good to 1.5e-7.
            double t = 1 / (1 + 0.3275911 * x);
            double erfc = t * (0.254829592 + t * (-0.284496736 + t * (1.421413741 + t * (-1.453152027 + t * 1.061405429)))) * Math.Exp(-x * x);
            return (float)erfc;
        }

        public void Dispose()
        {
            ReleaseLevels();
            material?.Dispose();
            material = null;
        }
    }
}
