using Ixtarex.Engine.UI.Flash.Display;
using Ixtarex.Engine.UI.Flash.Geom;
using System;

namespace Ixtarex.Engine.UI.Controls
{
    /// <summary>
    /// A content sprite masked to a bounds sprite, dragged by touch and thrown with decaying
    /// inertia, and kept within the bounds after every move.
    /// </summary>
    public class ScrollPane : ContainerControl
    {
        public delegate void ScrollPaneChange(object sender);

        protected Vector2 lastPos;
        
        protected Vector2 deltaPos;

        /// <summary>
        /// Gets or sets the content Sprite.
        /// </summary>
        public Sprite Content { get; set; }

        /// <summary>
        /// gets or sets the bounds Sprite.
        /// </summary>
        public Sprite Bounds { get; set; }

        /// <summary>
        /// Gets or sets the Rectangle representing the boundaries of the content Sprite.
        /// </summary>
        private Rectangle boundsRect;
   
        /// <summary>
        /// Gets or sets the left position of the Content as a percentage of it's width and of the pane width.
        /// </summary>
        public float PositionRatioX
        {
            get
            {
                Rectangle contentBounds = Content.GetBounds(this);
                // Example: bounds Left 0 and Width 100, content Width 300 gives max -200, min 0
                // and total 200. Content Left -100 then reads 0.5. If content is no wider than the
                // bounds, total is zero or negative, and the float result is infinite, NaN or of
                // flipped sign.
                float max = boundsRect.Left - (contentBounds.Width - boundsRect.Width);
                float min = boundsRect.Left;
                float dist = contentBounds.Left - min;
                float total = min - max;
                return dist / total * -1;
            }
            set
            {
                Rectangle contentBounds = Content.GetBounds(this);
                float max = boundsRect.Left - (contentBounds.Width - boundsRect.Width);
                float min = boundsRect.Left;
                float total = min - max;
                // Offset between Content's origin and its visible left edge, so the ratio
                // positions the edge rather than the origin.
                float distFromOffset = Content.X - contentBounds.Left;
                Content.X = value * total * -1 + min + distFromOffset;
                if (Change != null)
                    Change(this);
            }
        }

        /// <summary>
        /// Gets or sets the left position of the Content as a percentage of it's height and of the pane height.
        /// </summary>
        public float PositionRatioY
        {
            get
            {
                Rectangle contentBounds = Content.GetBounds(this);
                // Same as PositionRatioX on the vertical axis. Content no taller than the bounds
                // gives a zero or negative total.
                float max = boundsRect.Top - (contentBounds.Height - boundsRect.Height);
                float min = boundsRect.Top;
                float dist = contentBounds.Top - min;
                float total = min - max;
                return dist / total * -1;
            }
            set
            {
                Rectangle contentBounds = Content.GetBounds(this);
                float max = boundsRect.Top - (contentBounds.Height - boundsRect.Height);
                float min = boundsRect.Top;
                float total = min - max;
                float distFromOffset = Content.Y - contentBounds.Top;
                Content.Y = value * total * -1 + min + distFromOffset;
                if (Change != null)
                    Change(this);
            }
        }

        /// <summary>
        /// Public delegate field invoked after every MoveBy and ratio set. Assigning with =
        /// replaces any listeners already attached.
        /// </summary>
        public ScrollPaneChange Change;

        protected bool showBounds;

        /// <summary>
        /// Gets or sets the throw interia multiplier.value must be between 0 and 1 non inclusive.
        /// </summary>
        private float throwMultiplier = 0.85f;

        /// <summary>
        /// Gets or sets the throw interia multiplier.value must be between 0 and 1 non inclusive.
        /// </summary>
        public float ThrowMultiplier
        {
            get
            {
                return throwMultiplier;
            }
            set
            {
                // Clamped to 0..0.99. At 0 a throw ends after one step; at 1 it would never decay.
                throwMultiplier = value < 0 ? 0 : value >= 1 ? .99f : value;
            }
        }

        /// <summary>
        /// Gets or sets whether the bounds rectangle is drawn.
        /// </summary>
        public bool ShowBounds
        {
            get
            {
                return showBounds;
            }
            set
            {
                showBounds = value;
                ShowOrHideBounds();
            }
        }

        public bool ScrollHorizontally { get; set; } = true;
        public bool ScrollVertically { get; set; } = true;

        private Vector2 startingPoint;

        public ScrollPane()
        {
            AddedToStage += AddedToStageHandler;

            // Uses the timeline child "mc_bounds" if present, otherwise a hidden 100 by 100
            // default.
            Bounds = (Sprite)GetChildByName("mc_bounds");

            if (Bounds == null)
            {
                Bounds = new Sprite();
                Bounds.Name = "mc_bounds";
                Bounds.Graphics.BeginFill(Color32.Cyan);
                Bounds.Graphics.DrawRect(0, 0, 100, 100);
                Bounds.Graphics.EndFill();
                Bounds.Visible = false;
                AddChild(Bounds);
            }

            Content = (Sprite)GetChildByName("mc_content");

            if (Content == null)
            {
                Content = new Sprite();
                Content.Name = "mc_content";
                AddChild(Content);
            }
    
            // Create mask automatically
            Sprite mask = new Sprite();
            mask.Name = "mc_mask";
            mask.Graphics.BeginFill(Color32.Magenta);
            // The mask is sized from Bounds once, at construction, and drawn at the origin. Later
            // changes to Bounds do not resize it.
            mask.Graphics.DrawRect(0, 0, Bounds.Width, Bounds.Height);
            mask.Graphics.EndFill();
            
            AddChildAt(mask, 0);
            Content.Mask = mask;
        }

        #region Events

        /// <summary>
        /// The DAddedToStage() occurs when the scroll pane is added to the stage.
        /// </summary>
        /// <param name="sender">he object that sent the event</param>
        /// <param name="e">Event's arguments</param>
        private void AddedToStageHandler(object sender, EventArgs e)
        {
            // Unsubscribed first so Init, which adds touch handlers, runs only on the first add to
            // stage.
            AddedToStage -= AddedToStageHandler;

            Init();
        }


        /// <summary>
        /// The DRemovedFromStage() occurs when the scroll pane is removed to the stage.
        /// </summary>
        /// <param name="sender">he object that sent the event</param>
        /// <param name="e">Event's arguments</param>
        private void RemoveToStageHandler(object sender, EventArgs e)
        {
            StopThrowEffect();
        }
        #endregion

        #region Auxiliary Methods

        /// <summary>
        /// Initializes the ScrollPane object.
        /// </summary>
        protected virtual void Init()
        {
            // First of all we will set our rect bounds.
            SetBoundsRect();

            // Third we will add an event handler for Begin touch event.
            TouchBegin += TouchBeginHandler;

            // And finally we will add an event handler for End touch event.
            TouchEnd += TouchEndHandler;
        }

        /// <summary>
        /// This method handlers the start touch event.
        /// </summary>
        /// <param name="sender">he object that sent the event</param>
        /// <param name="e">Event's arguments</param>
        protected virtual void TouchBeginHandler(object sender, TouchEventArgs touchEvent)
        {
            // A running throw is stopped so it does not fight the new drag. deltaPos is cleared so
            // a tap with no movement does not throw.
            StopThrowEffect();
            deltaPos = new Vector2(0, 0);
            // Re-read on every touch, so bounds moved or resized since Init take effect.
            SetBoundsRect();
            Content.GetBounds(Stage);

            // After we have set these new values we will start the drag effect.
            lastPos = touchEvent.StagePos;

            // Backup the sstarting point in case units scales/rotates
            startingPoint.X = touchEvent.StagePos.X;
            // Reset on every move as well, so MoveBy receives per-event increments, not the total
            // drag distance.
            startingPoint.Y = touchEvent.StagePos.Y;

            StartDragging();
        }

        
        /// <summary>
        /// This method handlers the end touch event.
        /// </summary>
        /// <param name="sender">he object that sent the event</param>
        /// <param name="e">Event's arguments</param>
        protected virtual void TouchEndHandler(object sender, TouchEventArgs touchEvent)
        {
            // deltaPos is left as set by the last move event; that step drives the throw.
            lastPos = touchEvent.StagePos;

            // And finallly we will start the SlideBack effect.
            StartThrowEffect();
        }

        /// <summary>
        /// This method sets the boundsRect.
        /// </summary>
        private void SetBoundsRect()
        {
            if (Bounds != null)
            {
                boundsRect = Bounds.GetBounds(this);
            }
        }
        
        private void StartDragging()
        {
            // Listening on the stage keeps the drag going when the touch leaves the pane.
            Stage.TouchMove += StageTouchMoveHandler;
            Stage.CaptureTouchEnd += StageTouchEndHandler;
        }

        private void StopDragging()
        {
            Stage.TouchMove -= StageTouchMoveHandler;
            Stage.CaptureTouchEnd -= StageTouchEndHandler;
        }

        void StartThrowEffect()
        {
            StopThrowEffect();
            // Only a last move step longer than 1 unit starts a throw.
            if (deltaPos.LengthSq > 1)
            {
                Animation.Ticker.Instance.Tick += ThrowUpdateHandler;
            }
        }

        void StopThrowEffect()
        {
            Animation.Ticker.Instance.Tick -= ThrowUpdateHandler;
        }

        private void ThrowUpdateHandler(object sender, EventArgs e)
        {
            // The step shrinks by ThrowMultiplier each tick. Example: 10, 8.5, 7.2 and so on at
            // 0.85, ending when the length falls below 0.1, after about 29 ticks. Speed is per
            // tick, not per unit of time.
            MoveBy(deltaPos);
            deltaPos *= ThrowMultiplier;
            if (deltaPos.LengthSq < .01f)
            {
                StopThrowEffect();
            }
        }

        /// <summary>
        /// Shows or hides the boundsRect drawing.
        /// </summary>
        private void ShowOrHideBounds()
        {
            // Draws on the pane itself, using boundsRect as last computed by SetBoundsRect.
            Graphics.Clear();
            if (showBounds)
            {
                Graphics.BeginFill(Color32.Magenta);
                Graphics.DrawRect(boundsRect);
                Graphics.EndFill();
            }
        }

        /// <summary>
        /// This method verify in every axis if the scrollPane's content is out of the boundaries.
        /// </summary>
        /// <returns>A bool that indicates if there is a collision.</returns>
        public bool SnapIfOuttaBounds()
        {
            bool hitBorders = false;
            // A single snapshot is used for all corrections. Content larger than the bounds may
            // not leave a gap inside them; smaller content is kept fully inside.
            Rectangle contentBounds = Content.GetBounds(this);

            if (ScrollVertically && contentBounds.Height > boundsRect.Height)
            {
                // Vertical
                if (contentBounds.Top > boundsRect.Top)
                {
                    Content.Y -= contentBounds.Top - boundsRect.Top;
                    hitBorders = true;
                }
                if (contentBounds.Bottom < boundsRect.Bottom)
                {
                    Content.Y += boundsRect.Bottom - contentBounds.Bottom;
                    hitBorders = true;
                }
            }
            else if (ScrollVertically)
            {
                if (contentBounds.Top < boundsRect.Top)
                {
                    Content.Y += boundsRect.Top - contentBounds.Top;
                    hitBorders = true;
                }
                if (contentBounds.Bottom > boundsRect.Bottom)
                {
                    Content.Y -= contentBounds.Bottom - boundsRect.Bottom;
                    hitBorders = true;
                }
            }
            if (ScrollHorizontally && contentBounds.Width > boundsRect.Width)
            {
                // Horizontal
                if (contentBounds.Left > boundsRect.Left)
                {
                    Content.X -= contentBounds.Left - boundsRect.Left;
                    hitBorders = true;
                }
                if (contentBounds.Right < boundsRect.Right)
                {
                    Content.X += boundsRect.Right - contentBounds.Right;
                    hitBorders = true;
                }
            }
            else if (ScrollHorizontally)
            {
                if (contentBounds.Left < boundsRect.Left)
                {
                    Content.X += boundsRect.Left - contentBounds.Left;
                    hitBorders = true;
                }
                if (contentBounds.Right > boundsRect.Right)
                {
                    Content.X -= contentBounds.Right - boundsRect.Right;
                    hitBorders = true;
                }
            }
            return hitBorders;
        }
        protected void StageTouchMoveHandler(object sender, TouchEventArgs touchEvent)
        {
            // Because startingPoint and lastPos are always set together, movedPos and deltaPos are
            // the same step.
            Vector2 movedPos = new Vector2(touchEvent.StagePos.X - startingPoint.X, touchEvent.StagePos.Y - startingPoint.Y);
            MoveBy(movedPos);

            // Variables that divide the global position in its x and y components.
            deltaPos = touchEvent.StagePos - lastPos;

            lastPos = touchEvent.StagePos;

            // Backup the sstarting point in case units scales/rotates
            startingPoint.X = touchEvent.StagePos.X;
            startingPoint.Y = touchEvent.StagePos.Y;
        }

        protected void MoveBy(Vector2 delta)
        {
            // A disabled axis ignores its component of the delta.
            if (ScrollHorizontally && ScrollVertically)
            {
                Content.X += delta.X;
                Content.Y += delta.Y;
            }
            else if (ScrollHorizontally && !ScrollVertically)
            {
                Content.X += delta.X;
                Content.Y += 0;
            }
            else if (!ScrollHorizontally && ScrollVertically)
            {
                Content.X += 0;
                Content.Y += delta.Y;
            }
            else
            {
                Content.X += 0;
                Content.Y += 0;
            }

            // Snapping after each move means content never rests outside the bounds. Change fires
            // even when nothing moved.
            SnapIfOuttaBounds();
            if (Change != null)
                Change(this);          
        }

        protected void StageTouchEndHandler(object sender, TouchEventArgs touchEvent)
        {
            StopDragging();
        }
        #endregion
    }
}
