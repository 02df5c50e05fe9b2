using Ixtarex.Engine.UI.Flash.Events;
using Ixtarex.Engine.UI.Flash.Geom;
using System;
using System.Collections.Generic;

namespace Ixtarex.Engine.UI.Flash.Display
{
    /// <summary>
    /// Base of the managed display list: a transform, a place in the tree and on a stage, cached
    /// bounds, hit testing, drawing through DisplayParams and event dispatch along the parent chain.
    /// </summary>
    public abstract class DisplayObject : IDisposable
    {
        private Stage stage;
        private Matrix matrix = Matrix.Identity;
        private ColorTransform colorTransform = ColorTransform.Identity;
        private DisplayObject mask;
        private Rectangle localBounds;
        private bool localBoundsValid;

        /// <summary>
        /// Position in the parent's child list, kept by the parent.
        /// </summary>
        internal int cachedIndex;

        public DisplayObjectContainer Parent { get; internal set; }

        public string Name { get; set; }

        /// <summary>
        /// Character id in the SWF file the object was placed from.
        /// </summary>
        public int ID { get; set; }

        public int Depth { get; internal set; }

        public int ClipDepth { get; internal set; }

        public BlendMode BlendMode { get; set; }

        /// <summary>
        /// True for objects the timeline placed; AddChild clears it.
        /// </summary>
        public bool AddedByPlaylist { get; set; } = true;

        public bool CacheAsBitmap { get; set; }

        public bool Visible { get; set; } = true;

        public bool IsMask { get; private set; }

        public event EventHandler AddedToStage;
        public event EventHandler RemovedFromStage;

        public Stage Stage
        {
            get { return stage; }
            set
            {
                // Setting the stage it already has raises no events.
                if (stage != value)
                {
                    SetStage(value);
                }
            }
        }

        /// <summary>
        /// On removal, handlers run while Stage still returns the old stage. On addition, the stage
        /// is set before OnHierarchyChanged and AddedToStage, so they see the new one.
        /// </summary>
        internal virtual void SetStage(Stage value)
        {
            Stage old = stage;
            if (old != null)
            {
                // Handlers still see the stage they are leaving.
                RemovedFromStage?.Invoke(this, EventArgs.Empty);
                old.OnHierarchyChanged(this, false);
                stage = null;
            }

            stage = value;
            if (value != null)
            {
                value.OnHierarchyChanged(this, true);
                AddedToStage?.Invoke(this, EventArgs.Empty);
            }
        }

        public Matrix Matrix
        {
            get { return matrix; }
            set
            {
                matrix = value;
                // Own local bounds do not depend on own matrix, so only the parents, whose bounds
                // include this object transformed, are invalidated.
                InvalidateParentCache();
            }
        }

        public ColorTransform ColorTransform
        {
            get { return colorTransform; }
            // Colour does not affect geometry, so no bounds are invalidated.
            set { colorTransform = value; }
        }

        public float Alpha
        {
            get { return colorTransform.AlphaMultiplier; }
            set { colorTransform.AlphaMultiplier = value; }
        }

        /// <summary>
        /// The mask is drawn into the stencil instead of the screen and clips this object.
        /// </summary>
        public DisplayObject Mask
        {
            get { return mask; }
            set
            {
                // The old mask gets IsMask cleared so it is hit-tested again. A mask is skipped by
                // GetTopMost unless the mask flag is passed.
                if (mask != null)
                    mask.IsMask = false;
                mask = value;
                if (mask != null)
                    mask.IsMask = true;
            }
        }

        public float X
        {
            get { return matrix.M02; }
            // X and Y are the translation terms; writing through Matrix keeps the parents' bounds
            // caches in step.
            set { var m = matrix; m.M02 = value; Matrix = m; }
        }

        public float Y
        {
            get { return matrix.M12; }
            set { var m = matrix; m.M12 = value; Matrix = m; }
        }

        public float ScaleX
        {
            get
            {
                // The scale is the length of the first column and takes the sign of M00. Rotated
                // 90 degrees at scale 2 gives M00 0 and M10 2, so ScaleX is 2.
                float scale = (float)System.Math.Sqrt(matrix.M00 * matrix.M00 + matrix.M10 * matrix.M10);
                return matrix.M00 < 0 ? -scale : scale;
            }
            set
            {
                float current = ScaleX;
                var m = matrix;
                // A zero column has no direction to keep, so any rotation in it is dropped and it
                // restarts unrotated.
                if (current == 0)
                {
                    m.M00 = value;
                    m.M10 = 0;
                }
                else
                {
                    // Both terms are multiplied by the same ratio, which keeps the rotation; from
                    // 2 to 3 both are multiplied by 1.5.
                    m.M00 *= value / current;
                    m.M10 *= value / current;
                }
                Matrix = m;
            }
        }

        public float ScaleY
        {
            get
            {
                float scale = (float)System.Math.Sqrt(matrix.M01 * matrix.M01 + matrix.M11 * matrix.M11);
                return matrix.M11 < 0 ? -scale : scale;
            }
            set
            {
                float current = ScaleY;
                var m = matrix;
                if (current == 0)
                {
                    m.M11 = value;
                    m.M01 = 0;
                }
                else
                {
                    m.M01 *= value / current;
                    m.M11 *= value / current;
                }
                Matrix = m;
            }
        }

        public virtual float Width
        {
            // This is local width times the absolute scale; rotation is ignored. It is 0 with no
            // bounds; 50 wide at scale -2 gives 100.
            get { return LocalBounds.IsValid ? LocalBounds.Width * System.Math.Abs(ScaleX) : 0; }
            // With no bounds or zero width there is nothing to scale, so ScaleX is reset to 1.
            set { ScaleX = LocalBounds.IsValid && LocalBounds.Width > 0 ? value / LocalBounds.Width : 1; }
        }

        public virtual float Height
        {
            get { return LocalBounds.IsValid ? LocalBounds.Height * System.Math.Abs(ScaleY) : 0; }
            set { ScaleY = LocalBounds.IsValid && LocalBounds.Height > 0 ? value / LocalBounds.Height : 1; }
        }

        /// <summary>
        /// Bounds in the object's own space, kept until InvalidateCache.
        /// </summary>
        public Rectangle LocalBounds
        {
            get
            {
                if (!localBoundsValid)
                {
                    localBounds = UpdateLocalBounds();
                    localBoundsValid = true;
                }
                return localBounds;
            }
        }

        public Rectangle WorldBounds
        {
            // This is the axis-aligned box around the four transformed corners, so a rotated
            // object gets a larger box than its shape.
            get { return TransformBounds(LocalBounds, GetAbsoluteMatrix()); }
        }

        /// <summary>
        /// Bounds in the space of target (stage space when target is null).
        /// </summary>
        public Rectangle GetBounds(DisplayObject target)
        {
            Matrix m = GetAbsoluteMatrix();
            // The combined matrix maps from this object's space through the stage into target's
            // space.
            if (target != null)
                m = m * target.GetAbsoluteMatrix().Inverse();
            return TransformBounds(LocalBounds, m);
        }

        internal static Rectangle TransformBounds(Rectangle bounds, Matrix m)
        {
            // Invalid bounds are returned as they are, because transforming their extreme values
            // would yield a box that looks valid.
            if (!bounds.IsValid)
                return Rectangle.Invalid;
            // The box starts invalid, so the first corner becomes a zero-size box and the others
            // expand it.
            Rectangle ret = Rectangle.Invalid;
            foreach (var corner in new[] { new Vector2(bounds.Left, bounds.Top), new Vector2(bounds.Right, bounds.Top), new Vector2(bounds.Left, bounds.Bottom), new Vector2(bounds.Right, bounds.Bottom) })
            {
                Vector2 p = m * corner;
                ret.Expand(p.X, p.Y);
            }
            return ret;
        }

        public virtual Rectangle UpdateLocalBounds()
        {
            return Rectangle.Invalid;
        }

        /// <summary>
        /// Drops the cached bounds of this object and of every parent, whose bounds contain them.
        /// </summary>
        public void InvalidateCache()
        {
            localBoundsValid = false;
            InvalidateParentCache();
        }

        private void InvalidateParentCache()
        {
            // Only ancestors are invalidated; children keep their own bounds.
            for (DisplayObject p = Parent; p != null; p = p.Parent)
                p.localBoundsValid = false;
        }

        public Matrix GetAbsoluteMatrix()
        {
            // This walks to the root on every call, so the cost grows with depth.
            return Parent != null ? matrix * Parent.GetAbsoluteMatrix() : matrix;
        }

        public Vector2 GlobalToLocal(Vector2 point)
        {
            return GetAbsoluteMatrix().Inverse() * point;
        }

        public Vector2 LocalToGlobal(Vector2 point)
        {
            return GetAbsoluteMatrix() * point;
        }

        /// <summary>
        /// Where the ray meets the stage plane (z = 0), in this object's space; parentMatrix is the
        /// absolute matrix of the parent. local is false when the ray runs parallel to the plane.
        /// </summary>
        internal Vector2 GetLocalPos(Matrix parentMatrix, Line3 ray, out bool local)
        {
            float dz = ray.End.Z - ray.Start.Z;
            // A ray with no change in z runs parallel to the plane and never meets it.
            if (dz == 0)
            {
                local = false;
                return new Vector2();
            }
            // t is where z reaches 0; a start at z -10 and an end at z 10 give t 0.5, the
            // midpoint.
            float t = -ray.Start.Z / dz;
            var hit = new Vector2(ray.Start.X + (ray.End.X - ray.Start.X) * t, ray.Start.Y + (ray.End.Y - ray.Start.Y) * t);
            local = true;
            return (matrix * parentMatrix).Inverse() * hit;
        }

        internal virtual DisplayObject GetTopMost(Matrix matrix, Line3 ray, bool mask = false)
        {
            // Invisible objects and masks are never hit, except masks when mask is true.
            if (!Visible || (IsMask && !mask))
                return null;
            bool local;
            Vector2 localPos = GetLocalPos(matrix, ray, out local);
            return local ? GetTopMost(localPos) : null;
        }

        internal virtual DisplayObject GetTopMost(Vector2 localPos)
        {
            // The default hit test uses the bounding box; subclasses can refine it.
            return LocalBounds.ContainsPoint(localPos) ? this : null;
        }

        internal virtual bool CanHandleTouchEvents()
        {
            return false;
        }

        internal virtual bool PreRender()
        {
            return true;
        }

        /// <summary>
        /// Composes this object's transform onto the parent's and draws (or queues) it.
        /// </summary>
        internal void Display(DisplayParams displayParams)
        {
            if (!Visible)
                return;
            // Composition follows the same order as GetAbsoluteMatrix.
            displayParams.matrix = matrix * displayParams.matrix;
            // This object's colour transform is applied first, then the parent's.
            displayParams.colorTransform = colorTransform * displayParams.colorTransform;
            DoDisplay(displayParams);
        }

        internal virtual void DoDisplay(DisplayParams displayParams)
        {
        }

        internal virtual void DoHitShape(DisplayParams displayParams)
        {
        }

        /// <summary>
        /// Replays one queued draw step: draws the object or switches the mask and blend state.
        /// </summary>
        internal void DisplayRender(DisplayParams displayParams)
        {
            switch (displayParams.displayMode)
            {
                case DisplayMode.Normal:
                    DoDisplay(displayParams);
                    break;
                case DisplayMode.SetBlendMode:
                    FlashEngine.Instance.SetBlendMode((int)displayParams.blendMode);
                    break;
                case DisplayMode.BeginSubmitMask:
                    FlashEngine.Instance.BeginSubmitMask();
                    break;
                case DisplayMode.EndSubmitMask:
                    FlashEngine.Instance.EndSubmitMask();
                    break;
                case DisplayMode.DisableMask:
                    FlashEngine.Instance.DisableMask();
                    break;
                case DisplayMode.DoHitShape:
                    DoHitShape(displayParams);
                    break;
            }
        }

        /// <summary>
        /// True when the type has its own Advance, so the stage must tick it.
        /// </summary>
        internal bool NeedsAdvance
        {
            // This is looked up by reflection on every read.
            get { return GetType().GetMethod(nameof(Advance)).DeclaringType != typeof(DisplayObject); }
        }

        public virtual void Advance(ref TimeSpan dt)
        {
        }

        internal virtual void Trace(string padding)
        {
            Ixtarex.Logs.Log.Debug(padding + GetType().Name + " \"" + Name + "\" depth " + Depth + " id " + ID, "Flash");
        }

        /// <summary>
        /// Capture handlers run from the root down to the target, then bubbling handlers from the
        /// target up (only the target's when the event does not bubble).
        /// </summary>
        internal void DispatchCaptureEvent(Func<DisplayObject, TouchEventHandler> captureSelector, Func<DisplayObject, TouchEventHandler> bubbleSelector, DisplayObject target, TouchEventArgs args)
        {
            // The path is target first and root last.
            var path = new List<DisplayObject>();
            for (DisplayObject o = target; o != null; o = o.Parent)
                path.Add(o);

            args.Target = target;
            // Capture runs from the root down to and including the target.
            for (int i = path.Count - 1; i >= 0 && !args.PropagationStopped; i--)
                Invoke(captureSelector(path[i]), path[i], args);
            // The target (i 0) always gets its bubbling handlers; ancestors get them only when the
            // event bubbles.
            for (int i = 0; i < path.Count && !args.PropagationStopped && (i == 0 || args.Bubbles); i++)
                Invoke(bubbleSelector(path[i]), path[i], args);
        }

        internal void DispatchEvent(Func<DisplayObject, FocusEventHandler> selector, DisplayObject target, FocusEventArgs args)
        {
            args.Target = target;
            // Focus events have no capture phase; a non-bubbling event stops after the target.
            for (DisplayObject o = target; o != null && !args.PropagationStopped; o = args.Bubbles ? o.Parent : null)
            {
                FocusEventHandler handler = selector(o);
                if (handler == null)
                    continue;
                args.CurrentTarget = o;
                // The invocation list is a snapshot, so handlers added or removed during dispatch
                // do not change this pass.
                foreach (FocusEventHandler h in handler.GetInvocationList())
                {
                    // ImmediatePropagationStopped skips the remaining handlers on this object.
                    // PropagationStopped lets them run and stops only the next object.
                    if (args.ImmediatePropagationStopped)
                        break;
                    h(o, args);
                }
            }
        }

        private static void Invoke(TouchEventHandler handler, DisplayObject current, TouchEventArgs args)
        {
            if (handler == null)
                return;
            args.CurrentTarget = current;
            foreach (TouchEventHandler h in handler.GetInvocationList())
            {
                if (args.ImmediatePropagationStopped)
                    break;
                h(current, args);
            }
        }

        /// <summary>
        /// Only the stage events are released here; subclasses release their own resources.
        /// </summary>
        public virtual void Dispose()
        {
            AddedToStage = null;
            RemovedFromStage = null;
        }
    }
}
