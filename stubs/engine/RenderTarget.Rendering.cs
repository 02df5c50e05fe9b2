// Stand-in for the renderer's off-screen render targets (the part the post-process chain, the
// environment-map blending and the capture use): colour and depth textures made through the
// engine's Texture wrappers, cube-face and antialiased views, a pool of targets, and blits that
// hand their sources to the material (as "texture0", "texture1") for the renderer, which draws
// nothing here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Engine
{
    public enum DepthFormat { None, Depth24, Depth24Stencil8 }

    [Flags]
    public enum RenderTargetOptions
    {
        None = 0,
        CanRead = 1,
        CubeMap = 2,
        Mipmaps = 4,
        UseDepth = 8,
    }

    public enum AntialiasingSetting { None }

    /// <summary>
    /// Overwrite replaces the target's pixels; Accumulate adds to them.
    /// </summary>
    public enum BlitTextureOptions { None, Overwrite, Accumulate }

    public enum TextureCubeFace { PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }

    public struct RectInt
    {
        public int X, Y, Width, Height;

        public RectInt(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }

    public partial class RenderTarget : IDisposable
    {
        static long lastHandle = 0x20000000;
        static readonly List<RenderTarget> pool = new List<RenderTarget>();

        /// <summary>
        /// How many colour textures one target can write at once.
        /// </summary>
        public static int MaxColorAttachments { get; } = 4;

        readonly List<Texture> ownTextures = new List<Texture>();
        Texture ownDepthTexture;
        PixelFormat[] formats;
        DepthFormat depthFormat;
        RenderTargetOptions options;
        RectInt viewport;
        TextureCubeFace[] faces;
        int mipLevel;
        AntialiasingSetting antialiasing;

        public IntPtr Handle { get; private set; }
        public Texture ColorTexture { get; private set; }
        public Texture DepthTexture { get; private set; }

        public RenderTarget(int width, int height, PixelFormat format, DepthFormat depthFormat, RenderTargetOptions options = RenderTargetOptions.None)
            : this(width, height, new[] { format }, depthFormat, options)
        {
        }

        RenderTarget(int width, int height, PixelFormat[] formats, DepthFormat depthFormat, RenderTargetOptions options) : this(width, height)
        {
            Handle = new IntPtr(++lastHandle);
            this.formats = formats;
            this.depthFormat = depthFormat;
            this.options = options;
            bool mipmaps = (options & RenderTargetOptions.Mipmaps) != 0;
            foreach (var format in formats)
                ownTextures.Add((options & RenderTargetOptions.CubeMap) != 0
                    ? (Texture)new TextureCube(width, height, format, mipmaps)
                    : new Texture2D(width, height, format, mipmaps, false));
            ColorTexture = ownTextures.FirstOrDefault();
            // A readable depth buffer is a single-channel float texture.
            if (depthFormat != DepthFormat.None && (options & RenderTargetOptions.UseDepth) != 0)
                DepthTexture = ownDepthTexture = new Texture2D(width, height, PixelFormat.R16F, false, false);
        }

        /// <summary>
        /// Renders into the given faces of a cube map's mip level.
        /// </summary>
        public RenderTarget(RenderTarget cubeMap, TextureCubeFace[] faces, int mipLevel)
            : this(Math.Max(1, cubeMap.Width >> mipLevel), Math.Max(1, cubeMap.Height >> mipLevel))
        {
            Handle = new IntPtr(++lastHandle);
            ColorTexture = cubeMap.ColorTexture;
            this.faces = faces;
            this.mipLevel = mipLevel;
        }

        /// <summary>
        /// A multisampled target that resolves into the given one.
        /// </summary>
        public RenderTarget(RenderTarget resolveTarget, AntialiasingSetting antialiasing) : this(resolveTarget.Width, resolveTarget.Height)
        {
            Handle = new IntPtr(++lastHandle);
            ColorTexture = resolveTarget.ColorTexture;
            DepthTexture = resolveTarget.DepthTexture;
            this.antialiasing = antialiasing;
        }

        /// <summary>
        /// Uses the other target's depth buffer; null goes back to this target's own.
        /// </summary>
        public void ShareDepthFrom(RenderTarget other)
        {
            DepthTexture = other != null ? other.DepthTexture : ownDepthTexture;
        }

        public void SetFullViewport()
        {
            viewport = new RectInt(0, 0, Width, Height);
        }

        public void BlitTexture(Texture source, Material material)
        {
            Blit(material, source);
        }

        public void BlitTexture(Texture source0, Texture source1, Material material)
        {
            Blit(material, source0, source1);
        }

        public void BlitTexture(Texture source0, Texture source1, Material material, BlitTextureOptions blitOptions)
        {
            Blit(material, source0, source1);
        }

        public void BlitTexture(Texture source, RectInt sourceRect, RectInt targetRect, Material material, BlitTextureOptions blitOptions)
        {
            viewport = targetRect;
            material.GetParameter("sourceRect").SetValue(new Vector4(sourceRect.X, sourceRect.Y, sourceRect.Width, sourceRect.Height));
            Blit(material, source);
        }

        public void BlitTexture(Material material, BlitTextureOptions blitOptions)
        {
            Blit(material);
        }

        void Blit(Material material, params Texture[] sources)
        {
            for (int i = 0; i < sources.Length; i++)
                material.GetParameter("texture" + i).SetValue(sources[i]);
        }

        /// <summary>
        /// A free pooled target of that size and formats, or a new one; give it back with
        /// ReleasePooledTarget.
        /// </summary>
        public static RenderTarget GetPooledTarget(int width, int height, PixelFormat format)
        {
            return GetPooledTarget(width, height, new[] { format }, DepthFormat.None, RenderTargetOptions.None);
        }

        public static RenderTarget GetPooledTarget(int width, int height, PixelFormat[] formats, DepthFormat depthFormat, RenderTargetOptions options)
        {
            lock (pool)
            {
                var target = pool.FirstOrDefault(t => t.Width == width && t.Height == height && t.formats.SequenceEqual(formats) && t.depthFormat == depthFormat && t.options == options);
                if (target == null)
                    return new RenderTarget(width, height, formats, depthFormat, options);
                pool.Remove(target);
                return target;
            }
        }

        /// <summary>
        /// Null is ignored.
        /// </summary>
        public static void ReleasePooledTarget(RenderTarget target)
        {
            if (target != null)
                lock (pool)
                    pool.Add(target);
        }

        /// <summary>
        /// Disposes the free pooled targets.
        /// </summary>
        public static void ClearPooledTargets()
        {
            lock (pool)
            {
                pool.ForEach(t => t.Dispose());
                pool.Clear();
            }
        }

        public void Dispose()
        {
            ownTextures.ForEach(t => t.Dispose());
            ownTextures.Clear();
            ownDepthTexture?.Dispose();
            ownDepthTexture = null;
            ColorTexture = DepthTexture = null;
            Handle = IntPtr.Zero;
        }
    }
}
