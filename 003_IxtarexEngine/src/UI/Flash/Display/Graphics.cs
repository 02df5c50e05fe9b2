/*
 * Records vector drawing for one display object into a native graphics object: fills, line styles,
 * moves and lines. Ellipses, rounded rectangles and circles are built from line segments.
 * Coordinates are scaled by 20 before they reach the native side, while each LineTo grows the
 * local bounds in the caller's units. The owner is held weakly, and its cache is invalidated when
 * a fill ends or the drawing is cleared. Rendering and hit testing are delegated to the native
 * object, with hit tests screened by the local bounds first.
 */
using System;


using Ixtarex.Engine.UI.Flash.Geom;

using Ixtarex.Util;
using System.ComponentModel;
namespace Ixtarex.Engine.UI.Flash.Display
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class Graphics : IDisposable
    {
        NativeGraphics graphics = new NativeGraphics();

        /// <summary>
        /// Weak, so this object does not keep its owner alive; notifications stop once the owner is
        /// collected.
        /// </summary>
        WeakReference<DisplayObject> owner = new WeakReference<DisplayObject>(null);

        /// <summary>
        /// Starts invalid and grows only through LineTo, so a MoveTo on its own adds no point.
        /// </summary>
        Rectangle bounds = Rectangle.Invalid; 

        internal Graphics(DisplayObject owner)
        {
            this.owner.SetTarget(owner);

            FlashEngine.Instance.RegisterNativeObject(graphics, this);
        }

        public Rectangle LocalBounds
        {
            get { return bounds; }
        }

        public void Dispose()
        {
            if (graphics != null)
            {
                graphics.clear();
                FlashEngine.Instance.DisposeNativeObject(graphics);
                // graphics is set to null after release, so a second Dispose does nothing.
                graphics = null;
            }
        }

        ////
        //// Pen APIs
        ////

        public void BeginFill(Color32 color)
        {
            graphics.beginFill(color);
        }

        public void BeginFill(uint rgb)
        {
            // Forces full alpha, so 0x336699 becomes 0xff336699.
            graphics.beginFill(Color32.FromARGB(0xff000000 | rgb));
        }

        public unsafe void BeginBitmapFill(BitmapData data, Matrix matrix2d, bool repeat = false)
        {
            // The native side receives the address of the local matrix copy, which is valid only
            // during this call.
            graphics.beginBitmapFill(data.NativeBitmapData.GetNativeSelf(), (IntPtr)(&matrix2d), repeat);
        }

        public void BeginBitmapFill(BitmapData data, Rectangle bounds, bool repeat = false)
        {
            // Scales the bitmap to fill the bounds and moves it to their origin. A 100×50 bitmap
            // in 200×100 bounds gets factors 2 and 2.
            Matrix m = new Matrix(
                new Vector3(bounds.Width / data.Width, bounds.Height / data.Height, 1),
                new Vector3(0, 0, 0),
                new Vector3(bounds.X, bounds.Y, 0));
            BeginBitmapFill(data, m, repeat );
        }

        public void EndFill()
        {
            graphics.endFill();
            // Only EndFill and Clear notify the owner; lines drawn without a fill do not
            // invalidate its cache.
            NotifyBoundChanged();
        }

        public void LineStyle(Color32 color, float thickness = 1.0f)
        {
            graphics.lineStyle(color, thickness);
        }

        public void LineStyle(uint rgb = 0x000000, float thickness = 1.0f)
        {
            graphics.lineStyle(Color32.FromARGB(0xff000000 | rgb), thickness);
        }

        public void MoveTo(float x, float y)
        {
            graphics.moveTo(x * 20f, y * 20f);
        }

        public void LineTo(float x, float y)
        {
            graphics.lineTo(x * 20f, y * 20f);
            bounds.Expand(x, y);
        }

        public void DrawEllipse(float x, float y, float width, float height)
        {
            DrawEllipseRegion(x, y, width, height, 0, 360, true);
        }

        public void DrawEllipse(Rectangle rect)
        {
            DrawEllipse(rect.X, rect.Y, rect.Width, rect.Height);
        }

        void DrawEllipseRegion(float x, float y, float width, float height,
            float startAngleDeg, float endAngleDeg, bool moveTo)
        {
            // Degrees are converted to radians, and the arc is approximated with points every 5
            // degrees starting at the start angle, so the first LineTo repeats the MoveTo point.
            // For x 0, y 0, width 100 and height 50, the radii are 50 and 25, the center is (50,
            // 25), and the start point at 0 degrees is (100, 25).
            double startAngle = startAngleDeg * System.Math.PI / 180;
            double endAngle = endAngleDeg * System.Math.PI / 180;

            float a = width / 2;
            float b = height / 2;
            float cx = x + a;
            float cy = y + b;
            float STEP = (float)(5 * System.Math.PI / 180);

            if (moveTo)
            {
                MoveTo(
                    (float)(cx + a * System.Math.Cos(startAngle)),
                    (float)(cy + b * System.Math.Sin(startAngle)));
            }

            for (double angle = startAngle; angle <= endAngle; angle += STEP)
            {
                LineTo(
                    (float)(cx + a * System.Math.Cos(angle)),
                    (float)(cy + b * System.Math.Sin(angle)));
            }
        }

        public void DrawRect(float x0, float y0, float width, float height)
        {
            float x1 = x0 + width;
            float y1 = y0 + height;

            MoveTo(x0, y0);
            LineTo(x0, y1);
            LineTo(x1, y1);
            LineTo(x1, y0);
            LineTo(x0, y0);
        }

        public void DrawRect(Rectangle rect)
        {
            DrawRect(rect.X, rect.Y, rect.Width, rect.Height);
        }

        public void DrawRoundRect(float x, float y, float width, float height,
            float ellipseWidth, float ellipseHeight = -1)
        {
            // A negative ellipse height, which is the default, makes both corner radii come from
            // ellipseWidth.
            if (ellipseHeight < 0)
            {
                ellipseHeight = ellipseWidth;
            }

            // Corners come from ellipse-sized boxes taken in the order max x/max y, min x/max y,
            // min x/min y, max x/min y, with angle ranges 0–90 through 270–360. Straight edges
            // join them, and only the first corner begins with a move.
            DrawEllipseRegion(
                x + width - ellipseWidth,
                y + height - ellipseHeight,
                ellipseWidth, ellipseHeight,
                0, 90, true);
            LineTo(x + ellipseWidth, y + height);

            DrawEllipseRegion(
                x,
                y + height - ellipseHeight,
                ellipseWidth, ellipseHeight,
                90, 180, false);
            LineTo(x, y + ellipseHeight);

            DrawEllipseRegion(
                x,
                y,
                ellipseWidth, ellipseHeight,
                180, 270, false);
            LineTo(x + width - ellipseWidth, y);

            DrawEllipseRegion(
                x + width - ellipseWidth,
                y,
                ellipseWidth, ellipseHeight,
                270, 360, false);
            LineTo(x + width, y + height - ellipseHeight / 2);
        }

        public void DrawRoundRect(Rectangle rect,
            float ellipseWidth, float ellipseHeight = -1)
        {
            DrawRoundRect(rect.X, rect.Y, rect.Width, rect.Height,
                ellipseWidth, ellipseHeight);
        }

        public void DrawCircle(float cx, float cy, float radius)
        {
            DrawEllipse(cx - radius, cy - radius, 2 * radius, 2 * radius);
        }

        /// <summary>
        /// Clear graphic data.
        /// </summary>
        public void Clear()
        {
            graphics.clear();
            // Bounds are reset to invalid so the next LineTo starts them again.
            bounds = Rectangle.Invalid;
            NotifyBoundChanged();
        }

        public bool EnableAntiAliasing
        {
            get { return graphics.isEnabledAntiAliasing(); }
            set { graphics.enableAntiAliasing(value); }
        }

        internal void NotifyBoundChanged()
        {
            DisplayObject displayObject = null;
            owner.TryGetTarget(out displayObject);

            if (displayObject != null)
            {
                displayObject.InvalidateCache();
            }
        }

        internal void DoDisplay(DisplayParams displayParams)
        {
            RenderNativeData rnd = new RenderNativeData();
            rnd.matrix = displayParams.matrix;
            rnd.colorTransform = displayParams.colorTransform;
            graphics.Render(rnd);
        }

        public bool HitTest(Vector2 point)
        {
            // Points outside the recorded line bounds are rejected without calling the native
            // test.
            if (!LocalBounds.ContainsPoint(point))
                return false;

            return graphics.hitTest(point.X, point.Y);
        }
    }
}
