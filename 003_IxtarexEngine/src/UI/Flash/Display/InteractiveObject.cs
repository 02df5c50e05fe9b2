/*
 * Base for display objects that take touch and focus input. For each kind of touch it exposes a
 * capture handler and a regular handler, and it routes each pair through the inherited dispatch
 * helpers using selectors that read the handler off any target on the path. Hit testing first
 * tries an explicit rectangle, then a hit shape created on demand, and only then falls back to the
 * base search. An object with either of these areas therefore reports itself and never its
 * children. The hit shape can also be drawn for inspection, either at once or as a deferred
 * display callback.
 */
using Ixtarex.Engine.UI.Flash.Events;

#pragma warning disable 108, 114, 109, 162, 219

namespace Ixtarex.Engine.UI.Flash.Display
{
    public abstract class InteractiveObject : DisplayObject
    {
        public InteractiveObject() : base()
        {
        }

        /// <summary>
        /// Created on the first read of HitShape and released in Dispose. While it is null there is
        /// no hit shape, and GetTopMost and DoHitShape skip it.
        /// </summary>
        protected internal Graphics hitShape = null;
        public Graphics HitShape
        {
            get
            {
                if (hitShape == null)
                {
                    hitShape = new Graphics(this);
                }

                return hitShape;
            }
        }

        /// <summary>
        /// Only controls whether DoHitShape draws the hit shape. Hit testing uses the shape whether
        /// or not it is visible.
        /// </summary>
        public bool HitShapeVisible
        {
            get;
            set;
        }

        public bool MouseEnabled { get; set; } = true;

        /// <summary>
        /// Starts invalid. Once it holds a valid rectangle, GetTopMost uses it ahead of both the
        /// hit shape and the base search.
        /// </summary>
        public Geom.Rectangle HitRect { get; set; } = Geom.Rectangle.Invalid;

        public override void Dispose()
        {
            base.Dispose();
            if (hitShape != null)
            {
                // Clearing the field stops a second Dispose from disposing the graphics again, and
                // a later read of HitShape builds a fresh one.
                hitShape.Dispose();
                hitShape = null;
            }
        }

        internal override bool CanHandleTouchEvents()
        {
            // The mouse flag also decides whether touch events reach this object.
            return MouseEnabled;
        }

        public event TouchEventHandler CaptureTouchBegin;
        public event TouchEventHandler TouchBegin;
        public void DispatchBeginTouch(TouchEventArgs touchEvent)
        {
            // Each selector takes the target as a parameter, so the dispatcher can read the
            // capture and regular handlers from whichever object it is visiting, not only from
            // this one.
            DispatchCaptureEvent(target => (target as InteractiveObject).CaptureTouchBegin, target => (target as InteractiveObject).TouchBegin, this, touchEvent);
        }

        public event TouchEventHandler CaptureTouchEnd;
        public event TouchEventHandler TouchEnd;
        public void DispatchTouchEnd(TouchEventArgs touchEvent)
        {
            DispatchCaptureEvent(target => (target as InteractiveObject).CaptureTouchEnd, target => (target as InteractiveObject).TouchEnd, this, touchEvent);
        }

        public event TouchEventHandler CaptureTouchMove;
        public event TouchEventHandler TouchMove;
        public void DispatchTouchMove(TouchEventArgs touchEvent)
        {
            DispatchCaptureEvent(target => (target as InteractiveObject).CaptureTouchMove, target => (target as InteractiveObject).TouchMove, this, touchEvent);
        }

        public event TouchEventHandler CaptureTouchTap;
        public event TouchEventHandler TouchTap;
        public void DispatchTouchTap(TouchEventArgs touchEvent)
        {
            DispatchCaptureEvent(target => (target as InteractiveObject).CaptureTouchTap, target => (target as InteractiveObject).TouchTap, this, touchEvent);
        }

        public event TouchEventHandler CaptureTouchHold;
        public event TouchEventHandler TouchHold;
        public void DispatchTouchHold(TouchEventArgs touchEvent)
        {
            DispatchCaptureEvent(target => (target as InteractiveObject).CaptureTouchHold, target => (target as InteractiveObject).TouchHold, this, touchEvent);
        }

        public event TouchEventHandler CaptureTouchOver;
        public event TouchEventHandler TouchOver;
        public void DispatchTouchOver(TouchEventArgs touchEvent)
        {
            DispatchCaptureEvent(target => (target as InteractiveObject).CaptureTouchOver, target => (target as InteractiveObject).TouchOver, this, touchEvent);
        }

        public event TouchEventHandler CaptureTouchOut;
        public event TouchEventHandler TouchOut;
        public void DispatchTouchOut(TouchEventArgs touchEvent)
        {
            DispatchCaptureEvent(target => (target as InteractiveObject).CaptureTouchOut, target => (target as InteractiveObject).TouchOut, this, touchEvent);
        }

        public event FocusEventHandler FocusIn;
        public void DispatchFocusIn(FocusEventArgs focusEvent)
        {
            // Focus uses the single-handler dispatch, so there is no capture handler. The
            // null-conditional yields no handler for targets that are not interactive.
            DispatchEvent(target => (target as InteractiveObject)?.FocusIn, this, focusEvent);
        }
        public event FocusEventHandler FocusOut;
        public void DispatchFocusOut(FocusEventArgs focusEvent)
        {
            DispatchEvent(target => (target as InteractiveObject)?.FocusOut, this, focusEvent);
        }

        internal override DisplayObject GetTopMost(Geom.Matrix matrix, Line3 ray, bool mask = false)
        {
            // The rectangle is tested in local coordinates. Example: with HitRect (0, 0, 100, 50),
            // a ray landing at local (120, 10) returns null even if a child covers that point.
            if (HitRect.IsValid)
            {
                bool local;
                var localPos = GetLocalPos(matrix, ray, out local);
                if (!HitRect.ContainsPoint(localPos))
                {
                    return null;
                }

                return this;
            }
            else if (hitShape != null && hitShape.LocalBounds.IsValid)
            {
                // Reached only when no valid hit rectangle is set. A hit shape with invalid bounds
                // falls through to the base search.
                bool local;
                var localPos = GetLocalPos(matrix, ray, out local);
                if (!hitShape.HitTest(localPos))
                {
                    return null;
                }

                return this;
            }

            return base.GetTopMost(matrix, ray, mask);
        }

        internal override void DoDisplay(DisplayParams displayParams)
        {
            // do nothing by default
        }

        internal override void DoHitShape(DisplayParams displayParams)
        {
            // Draws only when a hit shape exists and HitShapeVisible is set. If a callback list is
            // present, the draw is queued with the mode switched to hit-shape drawing; otherwise
            // it renders immediately.
            if (hitShape != null && HitShapeVisible)
            {
                if (displayParams.displayCallbackList != null)
                {
                    displayParams.displayMode = DisplayMode.DoHitShape;
                    displayParams.displayCallbackList.Add(new DisplayCallback(this, displayParams));
                }
                else
                {
                    hitShape.DoDisplay(displayParams);
                }
            }
        }
    }
}
