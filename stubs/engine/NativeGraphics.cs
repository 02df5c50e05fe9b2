// Stand-in for the native Flash player's vector drawing object (host side): it keeps the pen
// path (in twips) and the fill state and answers hit tests on the filled outlines (even-odd
// rule); it draws nothing.
using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    public class NativeGraphics : IDisposable
    {
        private List<List<Vector2>> paths = new List<List<Vector2>>();
        private List<Vector2> current;
        private bool antiAliasing = true;

        public Color32 FillColor { get; private set; }
        public bool Filling { get; private set; }
        public IntPtr FillBitmap { get; private set; }
        public Color32 LineColor { get; private set; }
        public float LineThickness { get; private set; }

        public void clear()
        {
            paths.Clear();
            current = null;
            Filling = false;
        }

        public void beginFill(Color32 color)
        {
            FillColor = color;
            Filling = true;
            FillBitmap = IntPtr.Zero;
        }

        /// <summary>
        /// The matrix and repeat arguments are ignored in this stub, unlike the Flash player, which
        /// uses them to place and tile the bitmap fill.
        /// </summary>
        public void beginBitmapFill(IntPtr bitmap, IntPtr matrix, bool repeat)
        {
            FillBitmap = bitmap;
            Filling = true;
        }

        public void endFill()
        {
            Filling = false;
            current = null;
        }

        public void lineStyle(Color32 color, float thickness)
        {
            LineColor = color;
            LineThickness = thickness;
        }

        public void moveTo(float x, float y)
        {
            current = new List<Vector2> { new Vector2(x, y) };
            paths.Add(current);
        }

        public void lineTo(float x, float y)
        {
            if (current == null)
                moveTo(0, 0);
            current.Add(new Vector2(x, y));
        }

        public void Render(RenderNativeData data)
        {
        }

        /// <summary>
        /// x and y are in pixels; the path is kept in twips.
        /// </summary>
        public bool hitTest(float x, float y)
        {
            x *= 20f;
            y *= 20f;
            bool inside = false;
            foreach (var path in paths)
            {
                for (int i = 0, j = path.Count - 1; i < path.Count; j = i++)
                {
                    Vector2 a = path[i], b = path[j];
                    if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X)
                        inside = !inside;
                }
            }
            return inside;
        }

        public bool isEnabledAntiAliasing()
        {
            return antiAliasing;
        }

        public void enableAntiAliasing(bool value)
        {
            antiAliasing = value;
        }

        public void Dispose()
        {
            clear();
        }
    }
}
