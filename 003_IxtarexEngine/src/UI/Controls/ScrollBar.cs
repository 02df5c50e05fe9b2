using Ixtarex.Engine.UI.Flash.Display;
using Ixtarex.Engine.UI.Flash.Events;
using Ixtarex.Engine.UI.Flash.Geom;
using System;
using System.Linq;

namespace Ixtarex.Engine.UI.Controls
{
    public class ScrollBar : Control
    {
        public delegate void ScrollBarChangeHandler(object sender, float newValue, float prevValue);
        public ScrollBarChangeHandler Change;

        protected Vector2 lastPos;
        protected float minPos, maxPos;

        /// <summary>
        /// The cached value is only written by the setter. The getter always recomputes the value
        /// from the handle position.
        /// </summary>
        protected float value;  // from 0 to 1
        public float Value
        {
            get
            {
                // Maps the handle position into 0..1 between minPos and maxPos. If minPos equals
                // maxPos, this divides by zero.
                if (!YScroll)
                    return (handle.X - minPos) / (maxPos - minPos);
                else
                    return (handle.Y - minPos) / (maxPos - minPos);
            }
            set
            {
                float prevValue = Value;
                // The handle is placed from the incoming value.
                if (YScroll)
                    handle.Y = (maxPos - minPos) * value + minPos;
                else
                    handle.X = (maxPos - minPos) * value + minPos;
                CapHandlePos();
                this.value = Value;
                if (Change != null && Value != prevValue)
                    Change.Invoke(this, Value, prevValue);
            }
        }

        public bool YScroll { get; set; }   // Scroll respecting the Y axis instead of X

        protected bool captureInputs; // if used as a child scroller, capture the parent's input events while in use
        protected Sprite slot;
        protected Sprite handle;

        public ScrollBar()
        {
            AddedToStage += AddedToStageHandler;
            RemovedFromStage += RemovedFromStageHandler;
        }

        /// <summary>
        /// The bounds are read when the bar is added to the stage, so slot and handle must exist by
        /// then.
        /// </summary>
        private void AddedToStageHandler(object sender, EventArgs e)
        {
            GetBoundsAndMoveItAllAround();
            TouchBegin += TouchBeginHandler;
        }
        /// <summary>
        /// Removes every handler, so a drag in progress does not keep a removed bar subscribed to
        /// the Stage.
        /// </summary>
        private void RemovedFromStageHandler(object sender, EventArgs e)
        {
            TouchBegin -= TouchBeginHandler;
            Stage.CaptureTouchMove -= TouchMoveHandler;
            Stage.TouchMove -= TouchMoveHandler;
            Stage.TouchEnd -= TouchEndHandler;
        }

        /// <summary>
        /// The move and end handlers are attached to the Stage, so a drag keeps working after the
        /// touch leaves the bar.
        /// </summary>
        private void TouchBeginHandler(object sender, TouchEventArgs e)
        {
            lastPos = e.StagePos;
            Stage.TouchMove += TouchMoveHandler;
            Stage.TouchEnd += TouchEndHandler;
        }
        private void TouchMoveHandler(object sender, TouchEventArgs e)
        {
            // Find difference with our last position (therefore direction of swipe)
            Vector2 posDiff = e.StagePos - lastPos;

            StartDraggingHandle(posDiff);

            // Remember the new last position
            lastPos = e.StagePos;

            // If this swipe is the continuation of a swipe along our scroll axis, 
            // capture the parent's inputs to prevent it from scrolling too
            if (!captureInputs && (YScroll ? Math.Abs(posDiff.Y) > Math.Abs(posDiff.X) : Math.Abs(posDiff.X) > Math.Abs(posDiff.Y)))
            {
                Stage.TouchMove -= TouchMoveHandler;
                Stage.CaptureTouchMove += TouchMoveHandler;
                captureInputs = true;
            }
            if (captureInputs)
                e.StopImmediatePropaggation();
        }
        private void TouchEndHandler(object sender, TouchEventArgs e)
        {
            Stage.CaptureTouchMove -= TouchMoveHandler;
            Stage.TouchMove -= TouchMoveHandler;
            Stage.TouchEnd -= TouchEndHandler;
            captureInputs = false;
        }

        /// <summary>
        /// Computes the handle's travel range so that its visual edges stay inside the slot.
        /// Example: for a slot spanning x 50..350 and a handle of radius 8 drawn around its origin,
        /// the handle's X runs from 58 to 342.
        /// </summary>
        protected virtual void GetBoundsAndMoveItAllAround()
        {
            // Get the handle and slot visual bounds
            Rectangle handleBounds = handle.GetBounds(this);
            Rectangle slotBounds = slot.GetBounds(this);

            // Find the handle's offset from its visual bounds
            float offsetLeft = handle.X - handleBounds.Left;
            float offsetRight = handleBounds.Right - handle.X;
            float offsetTop = handle.Y - handleBounds.Top;
            float offsetBottom = handleBounds.Bottom - handle.Y;

            // Calculate appropriate min and max handle coordinates
            minPos = (YScroll) ? slotBounds.Top + offsetTop : slotBounds.Left + offsetLeft;
            maxPos = (YScroll) ? slotBounds.Bottom - offsetBottom : slotBounds.Right - offsetRight;
        }

        // Update the handle's position depending on the delta move
        protected virtual void StartDraggingHandle(Vector2 deltaPos)
        {
            float swipDir = (YScroll) ? deltaPos.Y : deltaPos.X; // get the swipe direction relative to our scroll direction
            float prevValue = Value;

            // Move the handle accordingly in the direction of the swipe
            if (YScroll)
                handle.Y += swipDir;
            else
                handle.X += swipDir;

            CapHandlePos();

            // Is anyone listening? was there a change?
            if (Change != null && Value != prevValue)
                Change.Invoke(this, Value, prevValue);
        }

        // Prevent the handle from going past its min and max values
        private void CapHandlePos()
        {
            if (YScroll)
            {
                if (handle.Y < minPos) handle.Y = minPos;
                if (handle.Y > maxPos) handle.Y = maxPos;
            }
            else
            {
                if (handle.X < minPos) handle.X = minPos;
                if (handle.X > maxPos) handle.X = maxPos;
            }
        }
    }
}
