/*
 * Wraps a native bitmap that the FlashEngine registers and disposes, and exposes its size and
 * handles. Callers can draw display objects into it or fill rectangles. Bitmaps built with a size
 * are mutable and may be opaque, while those made from a file or texture wrap an existing native
 * object and are marked immutable and transparent. Draw and FillRect run between
 * BeginBufferedRender and EndBufferedRender and then queue the bitmap as dirty with the engine.
 * BitmapDataManager loads files and keeps one shared opaque icon.
 */
using System;
using System.Collections.Generic;
using Ixtarex.Engine.UI.Flash.Geom;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Ixtarex.Engine.UI.Flash.Display
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class BitmapData : IDisposable
    {
        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool Mutable { get; private set; }
        public bool Transparent { get; private set; }
        public string Path { get { return NativeBitmapData.GetPath(); } }
        public IntPtr TextureHandle { get { return NativeBitmapData.GetTextureHandle(); } }
        internal IntPtr BitmapInfoHandle { get { return NativeBitmapData.GetBitmapInfoHandle(); } }

        internal NativeBitmapData NativeBitmapData
        {
            get;
            private set;
        }

        public BitmapData(int width, int height, bool transparent = true)
        {
            Width = width;
            Height = height;
            Mutable = true;
            Transparent = transparent;

            // The native object is initialised before both it and this wrapper are registered, so
            // the engine can map the native object back to this one.
            NativeBitmapData = new NativeBitmapData();
            NativeBitmapData.Init(width, height, transparent);

            FlashEngine.Instance.OnObjectCreated(this);
            FlashEngine.Instance.RegisterNativeObject(NativeBitmapData, this);
        }

        internal BitmapData(NativeBitmapData native)
        {
            // This path gets no dimensions from the caller, so the size is read back from the
            // native object.
            Width = native.GetWidth();
            Height = native.GetHeight();
            Mutable = false;
            Transparent = true;
            NativeBitmapData = native;

            FlashEngine.Instance.OnObjectCreated(this);
            FlashEngine.Instance.RegisterNativeObject(NativeBitmapData, this);
        }

        public void SetRegion(float x1, float y1, float x2, float y2)
        {
            NativeBitmapData.SetRegion(new Vector2(x1, y1), new Vector2(x2, y2));
        }

        public void SetDisplaySize(int width, int height)
        {
            NativeBitmapData.SetDisplaySize(width, height);
        }

        public static BitmapData FromFile(string filename)
        {
            return BitmapDataManager.FromFile(filename);
        }

        public static BitmapData FromTexture(Texture2D tex)
        {
            NativeBitmapData native = new NativeBitmapData();
            native.InitFromTexture(tex.Handle);
            return new BitmapData(native);
        }

        public static BitmapData OpaqueIcon
        {
            get { return BitmapDataManager.GetOpaqueIcon(); }
        }

        public static async Task<BitmapData> FromFileAsync(string filename)
        {
            BitmapData ret = null;
            // Runs the synchronous FromFile inside a started Task and awaits it. The result is
            // null when loading fails, just as with FromFile.
            Task t = new Task(() =>
            {
                ret = BitmapData.FromFile(filename);
            });
            t.Start();
            await t;

            return ret;
        }

        public void Draw(DisplayObject source, Matrix? matrix = null, ColorTransform? colorTransform = null)
        {
            NativeBitmapData.BeginBufferedRender();
            // backup
            Matrix prevMatrix = source.Matrix;
            ColorTransform prevCT = source.ColorTransform;
            // draw
            DisplayParams displayParams = new DisplayParams();
            // The parent transform starts at identity, so no ancestor of the source affects where
            // it lands.
            displayParams.matrix = Matrix.Identity;
            displayParams.colorTransform = ColorTransform.Identity;
            displayParams.matrixHasChanged = true;
            source.Matrix = matrix.HasValue ? matrix.Value : Matrix.Identity;
            source.ColorTransform = colorTransform.HasValue ? colorTransform.Value : ColorTransform.Identity;
            source.Display(displayParams);
            // restore
            source.Matrix = prevMatrix;
            source.ColorTransform = prevCT;
            NativeBitmapData.EndBufferedRender();
            // Dirty queueing comes after EndBufferedRender, once the rendered content is complete.
            FlashEngine.Instance.QueueDirtyBitmapData(this);
        }

		public void CopyPixels(DisplayObject source, Matrix? matrix = null, ColorTransform? colorTransform = null)
		{
		}

        public void Clear()
        {
            NativeBitmapData.Clear();
        }

        public void FillRect(Rectangle rect, Color32 color)
        {
            NativeBitmapData.BeginBufferedRender();
            NativeBitmapData.FillRect(rect.X, rect.Y, rect.Width, rect.Height, color);
            NativeBitmapData.EndBufferedRender();
            FlashEngine.Instance.QueueDirtyBitmapData(this);
        }

        public void FillRect(Rectangle rect, uint rgb)
        {
            // Forces full alpha, so rgb 0x336699 becomes ARGB 0xff336699.
            FillRect(rect, Color32.FromARGB(0xff000000 | rgb));
        }

        public void SetPixel(float x, float y, Color32 color)
        {
            // One pixel is a 1×1 FillRect, so every call costs a full buffered render plus a
            // dirty-queue entry.
            FillRect(new Rectangle(x, y, 1, 1), color);
        }

        public void Scroll(int x, int y)
        {
        }

        internal void RenderList()
        {
            NativeBitmapData.RenderList();
        }

        internal void Display(DisplayParams displayParams)
        {
            // Only the matrix and color transform are forwarded to the native render; the blend
            // mode in displayParams is not.
            RenderNativeData rnd = new RenderNativeData();
            rnd.matrix = displayParams.matrix;
            rnd.colorTransform = displayParams.colorTransform;
            NativeBitmapData.Render(rnd);
        }

        public void Dispose()
        {
            // Disposal goes through the engine, which owns the native object's lifetime.
            FlashEngine.Instance.DisposeNativeObject(NativeBitmapData);
        }
    }

    class BitmapDataManager
    {
        private static Dictionary<string, WeakReference<BitmapData>> bitmapCache = new Dictionary<string, WeakReference<BitmapData>>();
        private static BitmapData opaqueMask;

        internal static BitmapData FromFile(string filename)
        {
            NativeBitmapData native = new NativeBitmapData();
            if (native.InitFromFile(filename))
            {
                return new BitmapData(native);
            }
            else
            {
                // On load failure the native object is released here and null is returned, so
                // callers must check for null.
                native.Dispose();
                return null;
            }
        }

        internal static BitmapData GetOpaqueIcon()
        {
            // Created lazily on first request as a 32×32 opaque bitmap, then the same instance is
            // returned to every later caller.
            if (opaqueMask == null)
                opaqueMask = new BitmapData(32, 32, false);
            return opaqueMask;
        }
    }
}
