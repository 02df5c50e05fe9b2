using Ixtarex.Engine.UI.Flash.Display;
using Ixtarex.Engine.UI.Flash.Geom;
using System;

namespace Ixtarex.Engine.UI.Controls
{
    /// <summary>
    /// A CheckBox whose check knob slides between minPos and maxPos. On release, Checked follows
    /// the knob's position.
    /// </summary>
    public class Switch:CheckBox
    {
        /// <summary>
        /// Gets or sets the background.
        /// </summary>
        protected MovieClip bg;

        /// <summary>
        /// Gets or sets the boundsRectangle.
        /// </summary>
        protected Rectangle boundsRectangle;

        /// <summary>
        /// Gets or sets the minPos.
        /// </summary>
        protected float minPos;

        /// <summary>
        /// Gets or sets the maxPos.
        /// </summary>
        protected float maxPos;

        /// <summary>
        /// Gets or sets the touch Offset.
        /// </summary>
        protected float touchOffset;

        /// <summary>
        /// Gets or sets the padding. The difference between check initial position and the bounds left side.
        /// </summary>
        protected float padding;

        /// <summary>
        /// Gets or sets if the inputs are captured or not.
        /// </summary>
        protected bool captureInputs;

        /// <summary>
        /// Gets or sets the Touch position of the first capture event.
        /// </summary>
        protected Vector2 touchPos;

        public Switch()
        {
            // Assigns event handlers
            AddedToStage += AddedToStageHandler;
            RemovedFromStage += RemovedFromStageHandler;
        }

        #region Event Handlers

        /// <summary>
        /// Method that handles touch and stage events
        /// </summary>
        /// <param name="sender">he object that sent the event</param>
        /// <param name="e">Event's arguments</param>
        private void AddedToStageHandler(object sender, EventArgs e)
        {
            // Calculating button bounds
            EvaluateBounds();

            // Adds a touchbegin event
            TouchBegin += TouchBeginHandler;
        }

        /// <summary>
        /// Method that handles touch and stage events
        /// </summary>
        /// <param name="sender">he object that sent the event</param>
        /// <param name="e">Event's arguments</param>
        private void RemovedFromStageHandler(object sender, EventArgs e)
        {
            // Removes all listeners as stage event won't be called correctly if vertical motion is detected
            TouchBegin -= TouchBeginHandler;
            // Removing a handler that was never added is harmless, so this is safe whether or not
            // a drag was in progress.
            Stage.TouchMove -= TouchMoveHandler;
            Stage.TouchEnd -= TouchEndHandler;
            Stage.CaptureTouchMove -= TouchMoveHandler;
        }

        /// <summary>
        /// Method that handles touch and stage events
        /// </summary>
        /// <param name="sender">he object that sent the event</param>
        /// <param name="e">Event's arguments</param>
        private void TouchBeginHandler(object sender, TouchEventArgs e)
        {
            // Storing original touch position
            touchPos = e.LocalPos;

            // Storing offset value
            touchOffset = e.LocalPos.X - check.X;

            // Adds a touchMove event
            Stage.TouchMove += TouchMoveHandler;

            // Adds a touchEnd event
            Stage.TouchEnd += TouchEndHandler;
        }

        /// <summary>
        /// Method that handles touch and stage events
        /// </summary>
        /// <param name="sender">he object that sent the event</param>
        /// <param name="e">Event's arguments</param>
        private void TouchMoveHandler(object sender, TouchEventArgs e)
        {
            // convert stage position to local position
            Vector2 localPosition = GlobalToLocal(e.StagePos);

            // positionning checkbox button
            check.X = Math.Min(Math.Max(minPos, localPosition.X - touchOffset), maxPos);

            // checking vertical motion to stop evenement
            Vector2 delta = localPosition - touchPos;
            // Once horizontal motion outweighs vertical, the handler moves to the capture phase
            // and the move is no longer passed on to further listeners. Mostly vertical motion is
            // left to others.
            if (!captureInputs && Math.Abs(delta.X) > Math.Abs(delta.Y))
            {
                // Switching events
                Stage.TouchMove -= TouchMoveHandler;
                Stage.CaptureTouchMove += TouchMoveHandler;

                captureInputs = true;
            }

            // we use a variable in order to continue checbox behavior even if the mouse does not have vertical or horizontal motion
            if (captureInputs)
            {
                e.StopImmediatePropaggation();
            }
        }


        /// <summary>
        /// Method that handles touch and stage events
        /// </summary>
        /// <param name="sender">he object that sent the event</param>
        /// <param name="e">Event's arguments</param>
        private void TouchEndHandler(object sender, TouchEventArgs e)
        {
            //checking to see if checkbox button is located below or above the switch center.
            Checked = check.X > (minPos + maxPos) / 2;

            GotoFinalPosition();

            // removing events
            Stage.CaptureTouchMove -= TouchMoveHandler;
            Stage.TouchMove -= TouchMoveHandler;
            Stage.TouchEnd -= TouchEndHandler;
            captureInputs = false;
        }

        #endregion

        /// <summary>
        /// Calculating button bounds.
        /// </summary>
        private void EvaluateBounds()
        {
            // A zero width means not yet evaluated, so this runs once. A bg with zero width is
            // measured again on every call.
            if (boundsRectangle.Width == 0)
            {
                boundsRectangle = bg.GetBounds(this);

                // pading is the difference between checkbutton initial position and left side of switch
                padding = check.X - boundsRectangle.X;
                minPos = boundsRectangle.X + padding;
                maxPos = boundsRectangle.Right - check.Width - padding;

                // The whole background acts as the hit area.
                HitRect = boundsRectangle;
            }
        }

        /// <summary>
        /// goto final position.
        /// </summary>
        protected void GotoFinalPosition()
        {
            check.X = Checked ? maxPos : minPos;
        }

        // Starts Tween Transition.
        // This method's purpose is to ease adding a tween or animation between checked and unchecked states
        protected override void StartTransition()
        {
            // Bounds are evaluated here as well, because a state change can happen before the
            // control is added to the stage.
            EvaluateBounds();
            GotoFinalPosition();
        }
    }
}
