/*
 * Wraps native textures as managed objects. Texture2D creates a native 2D texture from a generated
 * name and a converted format, and exposes each mip level as a Level. A Level reads and writes raw
 * bytes by pinning a managed array and handing its address to native calls. ConvertTo and
 * FromGenerator work on such byte arrays, placing each pixel at the row times Pitch plus the
 * column times the format's bytes per pixel. Texture3D and TextureCube also wrap native handles,
 * but only TextureCube can be created here from a size and a format.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    public class Texture2D : Texture
    {
        public Texture2D(IntPtr glitchTexture, bool autoRelease) : base(glitchTexture, autoRelease) { }

        public Texture2D(int width, int height, PixelFormat format, bool mipmaps, bool onlyClientLevel0) : base(format)
        {
            InitHandle(CreateGlitchTexture_private(GetNextName(), width, height, ToGlitchFormat(format), mipmaps, onlyClientLevel0), true);
        }

        /// <summary>
        /// One mip level of the texture, read and written as raw bytes in the texture's pixel format.
        /// </summary>
        public class Level
        {
            /// <summary>
            /// A Level holds the texture rather than a handle, so each property reads
            /// texture.Handle at call time.
            /// </summary>
            readonly Texture texture;
            readonly int level;

            internal Level(Texture texture, int level)
            {
                this.texture = texture;
                this.level = level;
            }

            /// <summary>
            /// Each property is a fresh native query with nothing cached. ConvertTo reads Width,
            /// Height and Pitch inside its loops, so these calls repeat for every pixel.
            /// </summary>
            public int Width { get { return GetLevelWidth_private(texture.Handle, level); } }
            public int Height { get { return GetLevelHeight_private(texture.Handle, level); } }
            public int Pitch { get { return GetLevelPitch_private(texture.Handle, level); } }
            public int SizeInBytes { get { return GetLevelSizeInBytes_private(texture.Handle, level); } }

            public void GetPixels(byte[] data)
            {
                // Pinning stops the garbage collector from moving the array while native code uses
                // its address, and the finally block unpins it even if the native call throws. The
                // native call gets no length, so the array must hold at least SizeInBytes bytes,
                // as ConvertTo and FromGenerator ensure.
                var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
                try {
                    GetPixels_private(texture.Handle, level, pin.AddrOfPinnedObject());
                } finally {
                    pin.Free();
                }
            }

            public void SetPixels(byte[] data)
            {
                var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
                try {
                    SetPixels_private(texture.Handle, level, pin.AddrOfPinnedObject());
                } finally {
                    pin.Free();
                }
            }

            /// <summary>
            /// Copies this level into a level of the same size, converting each pixel to the
            /// target's format and passing it through transform when one is given.
            /// </summary>
            public void ConvertTo(Level target, Func<Color, Color> transform)
            {
                // Only the sizes must match. The formats may differ because every pixel is decoded
                // to a Color and encoded again.
                if (target.Width != Width || target.Height != Height)
                    throw new ArgumentException("Levels differ in size.");
                PixelFormat srcFormat = texture.Format, dstFormat = target.texture.Format;
                byte[] src = new byte[SizeInBytes], dst = new byte[target.SizeInBytes];
                GetPixels(src);
                for (int y = 0; y < Height; y++)
                    for (int x = 0; x < Width; x++) {
                        // Rows are stepped by Pitch, not by Width times the pixel size. For
                        // example, with Pitch 1024 and 4-byte pixels, pixel (3, 2) starts at
                        // 2*1024 + 3*4 = 2060.
                        Color c = Color.FromBytes(srcFormat, src, y * Pitch + x * srcFormat.SizeInBytes());
                        (transform != null ? transform(c) : c).ToBytes(dstFormat, dst, y * target.Pitch + x * dstFormat.SizeInBytes());
                    }
                // The target is written once, after every pixel has been converted, and any row
                // padding in dst stays zero.
                target.SetPixels(dst);
            }
        }

        public IList<Level> Levels
        {
            get {
                // Each read builds a new array of Level views. The views are cheap because they
                // hold only the texture and an index.
                var levels = new Level[LevelCount];
                for (int i = 0; i < levels.Length; i++)
                    levels[i] = new Level(this, i);
                return levels;
            }
        }

        /// <summary>
        /// A texture without mipmaps whose pixel (x, y) is generator(x, y).
        /// </summary>
        public static Texture2D FromGenerator(int width, int height, Func<int, int, Color> generator, PixelFormat format)
        {
            // The texture has no mipmaps, so level 0 is its only level.
            var texture = new Texture2D(width, height, format, false, false);
            var level = texture.Levels[0];
            byte[] data = new byte[level.SizeInBytes];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    generator(x, y).ToBytes(format, data, y * level.Pitch + x * format.SizeInBytes());
            level.SetPixels(data);
            return texture;
        }

        public static Texture2D FromSolidColor(Color color, PixelFormat format)
        {
            // A 1x1 texture whose single pixel is the color.
            return FromGenerator(1, 1, (x, y) => color, format);
        }
    }

    public class Texture3D : Texture
    {
        public Texture3D(IntPtr glitchTexture, bool autoRelease) : base(glitchTexture, autoRelease) { }
    }

    public class TextureCube : Texture
    {
        public TextureCube(IntPtr glitchTexture, bool autoRelease) : base(glitchTexture, autoRelease) { }

        public TextureCube(int width, int height, PixelFormat format, bool mipmaps) : base(format)
        {
            InitHandle(CreateGlitchTextureCube_private(GetNextName(), width, height, ToGlitchFormat(format), mipmaps), true);
        }
    }
}
