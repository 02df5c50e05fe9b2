/*
 * Shows a vertically scrolling list of items clipped to a fixed view rectangle. That rectangle
 * also serves as the mask and the touch area. Setting ItemCount rebuilds the items: each is
 * created from ListSettings.ItemType, passed to the ItemData handlers to fill or replace it, and
 * stacked below the previous one. Touch events move the content while a drag lasts and record the
 * last move as a speed. Advance, called each frame, then continues that movement with friction and
 * eases to the nearest item top. All movement goes through MoveItemsBy, which clamps the content's
 * position.
 */
using Ixtarex.Engine.UI.Flash.Display;
using Ixtarex.Engine.UI.Flash.Events;
using Ixtarex.Engine.UI.Flash.Geom;
using Ixtarex.Engine.UI.Flash.Text;
using System;
using System.Collections.Generic;

namespace Ixtarex.Engine.UI.Controls
{
    /// <summary>
    /// Layout of a ScrollableListView: the visible area and the type of the item objects.
    /// </summary>
    public class ListSettings
    {
        public Rectangle ViewBounds { get; set; }
        public Type ItemType { get; set; } = typeof(Textfield);

        public ListSettings(Rectangle viewBounds)
        {
            ViewBounds = viewBounds;
        }
    }

    public class ListViewItemEventArgs : EventArgs
    {
        public DisplayObject DisplayItem { get; set; }
        public int ItemIndex { get; private set; }

        public ListViewItemEventArgs(DisplayObject displayItem, int itemIndex)
        {
            DisplayItem = displayItem;
            ItemIndex = itemIndex;
        }
    }

    /// <summary>
    /// A vertical list of ItemCount items, each made from Setting.ItemType and filled by the
    /// ItemData handlers, shown through a mask of Setting.ViewBounds. Dragging scrolls it; on
    /// release it keeps the drag speed and slows down (throw), then eases so the nearest item lines
    /// up with the top of the view.
    /// </summary>
    public class ScrollableListView : Control
    {
        /// <summary>
        /// The throw speed is multiplied by this each frame. A speed of 10 drops under MinSpeed
        /// after 29 frames, because 10*0.9^29 is about 0.47.
        /// </summary>
        const float Friction = 0.9f;
        const float MinSpeed = 0.5f;

        public ListSettings Setting { get; private set; }
        public event EventHandler<ListViewItemEventArgs> ItemData;

        /// <summary>
        /// Only content moves; viewMask stays in place and clips it.
        /// </summary>
        private Sprite content = new Sprite();
        private Sprite viewMask = new Sprite();
        private List<DisplayObject> items = new List<DisplayObject>();
        private int itemCount;
        private bool dragging;
        private float lastTouchY;
        private float speed;
        /// <summary>
        /// The content.Y to ease towards, or null when no easing is under way.
        /// </summary>
        private float? nearestTarget;

        public ScrollableListView(ListSettings setting)
        {
            Setting = setting;
            Rectangle view = setting.ViewBounds;
            viewMask.Graphics.BeginFill(0);
            viewMask.Graphics.DrawRect(view);
            viewMask.Graphics.EndFill();
            AddChild(viewMask);
            // The content starts at the view's top-left corner, so item 0 lines up with the top of
            // the view. This position is also the upper limit MoveItemsBy allows.
            content.Y = view.Y;
            content.X = view.X;
            AddChild(content);
            content.Mask = viewMask;
            // Touches anywhere in the view start a drag, even over empty space.
            HitRect = view;

            TouchBegin += TouchBeginHandler;
            TouchMove += TouchMoveHandler;
            TouchEnd += TouchEndHandler;
        }

        public int ItemCount
        {
            get { return itemCount; }
            set
            {
                // Every set rebuilds all the items, even when the count is unchanged.
                itemCount = value;
                Rebuild();
            }
        }

        void Rebuild()
        {
            // The old items are removed, but content.Y is left as it was.
            foreach (var item in items)
                content.RemoveChild(item);
            items.Clear();

            float y = 0;
            for (int i = 0; i < itemCount; i++)
            {
                // ItemType needs a public parameterless constructor. A handler may replace
                // DisplayItem; with no handler the bare instance is used.
                var args = new ListViewItemEventArgs((DisplayObject)Activator.CreateInstance(Setting.ItemType), i);
                ItemData?.Invoke(this, args);
                DisplayObject item = args.DisplayItem;
                // Items are stacked by their own Height, so they may differ in size.
                item.Y = y;
                y += item.Height;
                content.AddChild(item);
                items.Add(item);
            }
        }

        /// <summary>
        /// Moves the items, kept between the first item at the top of the view and the last one at
        /// its bottom.
        /// </summary>
        public void MoveItemsBy(Vector2 delta)
        {
            Rectangle view = Setting.ViewBounds;
            // Empty content counts as height 0. For example, with view Y 100, view height 400 and
            // content 1000 tall, minY is 100 - 600 = -500, so content.Y stays within [-500, 100].
            // Content shorter than the view gives minY = view.Y and cannot scroll.
            float contentHeight = content.LocalBounds.IsValid ? content.LocalBounds.Bottom : 0;
            float minY = view.Y + System.Math.Min(0, view.Height - contentHeight);
            content.Y = System.Math.Min(view.Y, System.Math.Max(minY, content.Y + delta.Y));
        }

        public void StopThrowEffect()
        {
            speed = 0;
        }

        public void StopToNearest()
        {
            nearestTarget = null;
        }

        void TouchBeginHandler(object sender, TouchEventArgs e)
        {
            dragging = true;
            lastTouchY = e.StagePos.Y;
            StopThrowEffect();
            StopToNearest();
        }

        void TouchMoveHandler(object sender, TouchEventArgs e)
        {
            if (!dragging)
                return;
            // The speed is the distance moved since the previous move event. Advance reuses it per
            // frame as the throw velocity.
            speed = e.StagePos.Y - lastTouchY;
            lastTouchY = e.StagePos.Y;
            MoveItemsBy(new Vector2(0, speed));
        }

        void TouchEndHandler(object sender, TouchEventArgs e)
        {
            // Releasing keeps the last speed, so the next Advance starts the throw.
            dragging = false;
        }

        public override void Advance(ref TimeSpan dt)
        {
            base.Advance(ref dt);
            // While a finger is down the touch handlers alone move the list.
            if (dragging)
                return;

            if (speed != 0)
            {
                MoveItemsBy(new Vector2(0, speed));
                speed *= Friction;
                if (System.Math.Abs(speed) < MinSpeed)
                {
                    speed = 0;
                    // When the throw dies out, the list picks the item top to settle on.
                    nearestTarget = NearestItemTop();
                }
            }
            else if (nearestTarget.HasValue)
            {
                // Each frame covers a third of the remaining distance, for example 30 gives a step
                // of 10 and then 20 gives about 6.7. Once the remaining distance is under 1.5, the
                // step falls below MinSpeed.
                float step = (nearestTarget.Value - content.Y) / 3;
                if (System.Math.Abs(step) < MinSpeed)
                {
                    // The last move covers the whole remainder, so content.Y lands exactly on the
                    // target.
                    MoveItemsBy(new Vector2(0, nearestTarget.Value - content.Y));
                    nearestTarget = null;
                }
                else
                {
                    MoveItemsBy(new Vector2(0, step));
                }
            }
        }

        /// <summary>
        /// Returns null when there are no items, so no easing starts.
        /// </summary>
        float? NearestItemTop()
        {
            float? best = null;
            foreach (var item in items)
            {
                // This is the content.Y that would put this item's top at the top of the view, and
                // the one closest to the current position wins.
                float target = Setting.ViewBounds.Y - item.Y;
                if (best == null || System.Math.Abs(target - content.Y) < System.Math.Abs(best.Value - content.Y))
                    best = target;
            }
            return best;
        }
    }
}
