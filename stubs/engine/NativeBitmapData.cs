// Stand-in for the native Flash player's bitmap (host side): it keeps the size, path and region;
// a file load reads the size from a PNG header. Nothing is uploaded to a texture and nothing is
// drawn (FillRect and Clear have no pixels to change).
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    public class NativeBitmapData : IDisposable
    {
        private IntPtr self;
        private int width, height;
        private string path;
        private IntPtr texture;

        public bool Transparent { get; private set; }
        public Vector2 RegionStart { get; private set; }
        public Vector2 RegionEnd { get; private set; }
        public int DisplayWidth { get; private set; }
        public int DisplayHeight { get; private set; }
        public bool InBufferedRender { get; private set; }

        public NativeBitmapData()
        {
            self = Marshal.AllocHGlobal(1);
        }

        public void Init(int width, int height, bool transparent)
        {
            this.width = width;
            this.height = height;
            Transparent = transparent;
        }

        /// <summary>
        /// False when the file is missing or not a PNG image.
        /// </summary>
        public bool InitFromFile(string filename)
        {
            if (!File.Exists(filename))
                return false;
            byte[] header = new byte[24];
            using (var stream = File.OpenRead(filename))
            {
                if (stream.Read(header, 0, 24) != 24 || header[1] != (byte)'P' || header[2] != (byte)'N' || header[3] != (byte)'G')
                    return false;
            }
            path = filename;
            Init(ReadBigEndian(header, 16), ReadBigEndian(header, 20), true);
            return true;
        }

        static int ReadBigEndian(byte[] b, int at)
        {
            return (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];
        }

        public void InitFromTexture(IntPtr textureHandle)
        {
            texture = textureHandle;
        }

        public int GetWidth() { return width; }
        public int GetHeight() { return height; }
        public string GetPath() { return path; }
        public IntPtr GetTextureHandle() { return texture; }
        public IntPtr GetBitmapInfoHandle() { return self; }
        public IntPtr GetNativeSelf() { return self; }

        public void SetRegion(Vector2 start, Vector2 end)
        {
            RegionStart = start;
            RegionEnd = end;
        }

        public void SetDisplaySize(int width, int height)
        {
            DisplayWidth = width;
            DisplayHeight = height;
        }

        public void BeginBufferedRender()
        {
            InBufferedRender = true;
        }

        public void EndBufferedRender()
        {
            InBufferedRender = false;
        }

        public void Clear()
        {
        }

        public void FillRect(float x, float y, float w, float h, Color32 color)
        {
        }

        public void RenderList()
        {
        }

        public void Render(RenderNativeData data)
        {
        }

        public void Dispose()
        {
            if (self != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(self);
                self = IntPtr.Zero;
            }
        }
    }
}
