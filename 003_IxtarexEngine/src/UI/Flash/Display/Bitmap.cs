/*
 * Shows a BitmapData as a node in the display tree. It draws the bitmap either at once or, when
 * the caller collects a callback list, by queueing a DisplayCallback for later. Its local bounds
 * and hit area are both the bitmap's pixel rectangle, and Width and Height come from those bounds
 * and the scale factors.
 */
using Ixtarex.Engine.UI.Flash.Geom;
using System;

namespace Ixtarex.Engine.UI.Flash.Display
{
    public class Bitmap : DisplayObject
    {
        private BitmapData bitmapData;
        public BitmapData BitmapData
        {
            get
            {
                return bitmapData;
            }
            set
            {
                bitmapData = value;
                // A new bitmap changes the bounds, so the cached data is invalidated on every
                // assignment.
                InvalidateCache();
            }
        }

        public override float Width
        {
            get
            {
                return LocalBounds.Width * System.Math.Abs(ScaleX);
            }
            set
            {
                // Width is stored through ScaleX. Setting Width to 50 on a 100-pixel bitmap gives
                // ScaleX 0.5, and with zero bounds width the scale falls back to 1.
                ScaleX = LocalBounds.Width > 0 ? value / LocalBounds.Width : 1;
            }
        }

        public override float Height
        {
            get
            {
                return LocalBounds.Height * System.Math.Abs(ScaleY);
            }
            set
            {
                ScaleY = LocalBounds.Height > 0 ? value / LocalBounds.Height : 1;
            }
        }

        public Bitmap(BitmapData bitmapData = null)
        {
            BitmapData = bitmapData;
        }

        internal override void DoDisplay(DisplayParams displayParams)
        {
            if (BitmapData != null)
            {
                // With a callback list present, drawing is deferred by recording this object and
                // its params instead of rendering now.
                if (displayParams.displayCallbackList != null)
                {
                    displayParams.displayCallbackList.Add(new DisplayCallback(this, displayParams));
                    return;
                }
                BitmapData.Display(displayParams);
            }
        }

        internal override DisplayObject GetTopMost(Vector2 localPos)
        {
            if (BitmapData == null)
                return null;

            // The hit area is the full pixel rectangle in local space, whatever the pixels
            // contain.
            Rectangle r = new Rectangle(0, 0, BitmapData.Width, BitmapData.Height);
            if (r.ContainsPoint(localPos))
                return this;

            return null;
        }

        public override Rectangle UpdateLocalBounds()
        {
            return new Rectangle(0, 0, BitmapData != null ? BitmapData.Width : 0, BitmapData != null ? BitmapData.Height : 0);
        }
    }
}
