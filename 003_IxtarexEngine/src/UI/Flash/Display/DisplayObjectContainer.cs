/*
 * Keeps an ordered list of child display objects and manages it in two ways. Public Flash-style
 * calls (AddChild, SetChildIndex, RemoveChild) sit beside protected depth-based placement
 * (AddDisplayObject, MoveDisplayObject, ReplaceDisplayObject, RemoveDisplayObject), and the
 * depth-based methods expect the list sorted by ascending Depth. Every list change is followed by
 * UpdateIndexes, so each child's cachedIndex matches its position, and every addition or removal
 * invalidates the cache. Rendering walks the children in list order and appends DisplayCallbacks,
 * including mask and blend-mode switches, to the shared callback list, and hit testing walks the
 * same order to pick the topmost hit that can handle touch.
 */
using Ixtarex.Engine.UI.Flash.Geom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ixtarex.Engine.UI.Flash.Display
{
    public class DisplayObjectContainer : InteractiveObject
    {
        /// <summary>
        /// Lowest depth given to children added through AddChild or AddChildAt; GetHighestDepth
        /// never returns less than this.
        /// </summary>
        private const int ADJUST_DEPTH_VALUE = 0x4000;

        /// <summary>
        /// Determines whether or not the children of the object are mouse, or user
        /// input device, enabled.
        /// </summary>
        public bool MouseChildren { get; set; }

        /// <summary>
        /// The number of child objects of this display object.
        /// </summary>
        public int NumChildren
        {
            get
            {
                return children.Count;
            }
        }

        public DisplayObject[] Children
        {
            get
            {
                // Returns a copy, so callers can iterate it while the container changes.
                return children.ToArray();
            }
        }

        List<DisplayObject> children = new List<DisplayObject>();

        public DisplayObjectContainer()
        {
            MouseChildren = true;
        }

        /// <summary>
        /// Adds a child DisplayObject instance to this DisplayObjectContainer instance.
        /// </summary>
        /// <param name="child">The DisplayObject instance to add as a child of this DisplayObjectContainer instance.</param>
        public void AddChild(DisplayObject child)
        {
            if (child.Parent != this)
            {
                if (child.Parent != null)
                    child.Parent.RemoveChild(child);
                AddChildAt(child, children.Count);
            }
            else
            {
                // A child that is already here is moved to the last index rather than added twice,
                // and Count - 1 is that last position.
                AddChildAt(child, children.Count - 1);
            }
        }

        /// <summary>
        /// Adds a child DisplayObject instance to this DisplayObjectContainer instance.
        /// </summary>
        /// <param name="child">The DisplayObject instance to add as a child of this DisplayObjectContainer instance.</param>
        /// <param name="index">The index position at which the child is placed.</param>
        public void AddChildAt(DisplayObject child, int index)
        {
            if (child.Parent != this)
            {
                if (child.Parent != null)
                    child.Parent.RemoveChild(child);
                // Marked as not coming from a playlist, so AddDisplayObject does not bind it to a
                // field of the same name.
                child.AddedByPlaylist = false;
                // The child first gets a fresh depth above every other child, so replace finds
                // nothing to remove, and it lands at the end. It is then taken out and reinserted
                // at the requested index.
                AddDisplayObject(child, GetHighestDepth(), true, null, null, child.BlendMode, 1.0f, 0);
                children.Remove(child);
                children.Insert(index, child);
                UpdateIndexes();
            }
            else
            {
                // For a child already here, only its list position changes and its depth stays the
                // same.
                SetChildIndex(child, index);
            }
        }

        public void RemoveChild(DisplayObject child)
        {
            RemoveDisplayObject(child);
        }

        public void RemoveChildAt(int index)
        {
            RemoveDisplayObjectAtIndex(index);
        }

        public void RemoveAllChildren()
        {
            // Removes from the front until the list is empty; each removal resets that child's
            // stage, parent, depth and clip depth.
            while (children.Count > 0)
            {
                RemoveChildAt(0);
            }
        }

        public DisplayObject GetChildAt(int index)
        {
            return children[index];
        }

        public int GetChildIndex(DisplayObject child)
        {
            return children.IndexOf(child);
        }

        public void SetChildIndex(DisplayObject child, int index)
        {
            int childIndex = GetChildIndex(child);
            // A child not in the list (-1), or a move to its current index, is ignored.
            if (childIndex != index && childIndex != -1)
            {
                children.RemoveAt(childIndex);
                children.Insert(index, child);
                UpdateIndexes();
            }
        }

        void UpdateIndexes()
        {
            for (int i = 0; i < children.Count; i++)
            {
                // cachedIndex must be refreshed after every insert, removal or sort, because the
                // positions of later children shift.
                children[i].cachedIndex = i;
            }
        }

        public void SortChildren(IComparer<DisplayObject> func)
        {
            // Depth-based methods assume ascending depth order; sorting by any other key leaves
            // that order up to the comparer.
            children.Sort(func);
            UpdateIndexes();
        }

        /// <summary>
        /// Returns a child item with the specified value.
        /// </summary>
        public DisplayObject GetChildByName(string name)
        {
            // The first child whose Name equals name is returned; the result is null when none
            // matches.
            foreach (var child in children)
            {
                if (child.Name == name)
                {
                    return child;
                }
            }

            return null;
        }

        protected int GetHighestDepth()
        {
            // Starts one below ADJUST_DEPTH_VALUE. An empty container yields 0x4000, and children
            // at depths 3 and 0x4005 yield 0x4006.
            int depth = ADJUST_DEPTH_VALUE - 1;
            foreach (var child in children)
            {
                if (child.Depth > depth)
                {
                    depth = child.Depth;
                }
            }

            return depth + 1;
        }

        /// <summary>
        /// Returns the index of the first child with this depth or a greater one, or Count when none
        /// has it; that is also where a new child is inserted.
        /// </summary>
        protected int GetDisplayIndex(int depth)
        {
            // A linear scan that relies on ascending depth. For depths [1, 3, 5], depth 4 gives
            // index 2 and depth 9 gives 3.
            int index = 0;
            foreach (var child in children)
            {
                if (child.Depth >= depth)
                {
                    return index;
                }
                index++;
            }

            return index;
        }

        protected DisplayObject GetDisplayObjectAtDepth(int depth)
        {
            int index = GetDisplayIndex(depth);
            // Returns null unless the child at the found index has exactly this depth. For [1, 3,
            // 5], depth 3 finds the second child and depth 4 finds none.
            if (index < 0 || index >= children.Count || children[index].Depth != depth)
            {
                return null;
            }

            return children[index];
        }

        protected void AddDisplayObject(DisplayObject child, int depth, bool replace,
            Matrix? matrix, ColorTransform? cxform,
            BlendMode blendMode, float ratio, int clipDepth)
        {
            // The insert index keeps depth order. With replace set, an existing child at exactly
            // this depth is removed first, and the new child takes its index.
            int index = GetDisplayIndex(depth);
            if (replace && index >= 0 && index < children.Count)
            {
                var o = children[index];
                if (o.Depth == depth)
                {
                    RemoveDisplayObjectAtIndex(index);
                }
            }

            child.Depth = depth;
            child.ClipDepth = clipDepth;
            child.BlendMode = blendMode;
            child.Parent = this;

            children.Insert(index, child);
            UpdateIndexes();

            // A named child added by a playlist is also stored in a field of that name on this
            // object's runtime type. This happens only when the field's type derives from
            // DisplayObject, so a field typed exactly DisplayObject is not set, and
            // RemoveDisplayObjectAtIndex clears the field again.
            if (child.Name != null && child.AddedByPlaylist)
            {
                FieldInfo fi = this.GetType().GetField(child.Name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                if (fi != null && fi.FieldType.IsSubclassOf(typeof(DisplayObject)))
                {
                    fi.SetValue(this, child);
                }
            }

            // A null matrix or color transform leaves the child's current value in place.
            if (matrix != null || cxform != null)
            {
                if (matrix != null)
                {
                    child.Matrix = (Matrix)matrix;
                }
                if (cxform != null)
                {
                    child.ColorTransform = (ColorTransform)cxform;
                }
            }

            // The new child takes this container's stage.
            child.Stage = Stage;
            InvalidateCache();
        }

        protected void MoveDisplayObject(int depth,
            Matrix? matrix, ColorTransform? cxform,
            float ratio, int clipDepth)
        {
            // Only the child at exactly this depth is updated; when no child has that depth,
            // nothing happens.
            int index = GetDisplayIndex(depth);
            if (index < 0 || index >= children.Count)
            {
                return;
            }

            var o = children[index];
            if (o.Depth != depth)
            {
                return;
            }

            if (matrix != null || cxform != null)
            {
                if (matrix != null)
                {
                    o.Matrix = (Matrix)matrix;
                }
                if (cxform != null)
                {
                    o.ColorTransform = (ColorTransform)cxform;
                }
            }
        }

        protected void ReplaceDisplayObject(DisplayObject child, int depth,
            Matrix? matrix, ColorTransform? cxform,
            BlendMode blendMode, float ratio, int clipDepth)
        {
            int index = GetDisplayIndex(depth);
            if (index < 0 || index >= children.Count || children[index].Depth != depth)
            {
                AddDisplayObject(child, depth, true, matrix, cxform, blendMode, ratio, clipDepth);
                return;
            }

            // The current child's matrix and color transform are saved before AddDisplayObject
            // removes it. The new child keeps whichever of them was not supplied.
            var o = children[index];
            Matrix m = o.Matrix;
            ColorTransform c = o.ColorTransform;
            AddDisplayObject(child, depth, true, matrix, cxform, blendMode, ratio, clipDepth);
            child.Matrix = matrix != null ? (Matrix)matrix : m;
            child.ColorTransform = cxform != null ? (ColorTransform)cxform : c;
        }

        protected void RemoveDisplayObject(DisplayObject child)
        {
            int index = children.IndexOf(child);
            if (index >= 0)
            {
                RemoveDisplayObjectAtIndex(index);
            }
        }

        protected void RemoveDisplayObject(int depth, int id)
        {
            if (children.Count == 0)
            {
                return;
            }

            // With id -1, the first child at this depth is removed. Otherwise the search moves
            // forward through consecutive children sharing the depth, looking for that ID. For
            // depths [2, 2, 4] with IDs [7, 8, 9], depth 2 with id 8 removes the second child,
            // while id 9 removes nothing.
            int index = GetDisplayIndex(depth);
            if (index < 0 || index >= children.Count)
            {
                return;
            }

            if (children[index].Depth != depth)
            {
                return;
            }

            if (id != -1)
            {
                for (; index < children.Count; index++)
                {
                    if (children[index].ID == id)
                    {
                        break;
                    }
                    else
                    {
                        if (index + 1 >= children.Count)
                        {
                            return;
                        }

                        if (children[index + 1].Depth != depth)
                        {
                            return;
                        }
                    }
                }
            }

            RemoveDisplayObjectAtIndex(index);
        }

        protected void RemoveDisplayObjectAtIndex(int index)
        {
            // The child is detached (stage, parent, depth and clip depth reset) before removal, so
            // it carries no placement from this container.
            var o = children[index];
            o.Stage = null;
            o.Parent = null;
            o.Depth = 0;
            o.ClipDepth = 0;
            children.RemoveAt(index);
            UpdateIndexes();

            if (o.Name != null && o.AddedByPlaylist)
            {
                FieldInfo fi = this.GetType().GetField(o.Name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                if (fi != null && fi.FieldType.IsSubclassOf(typeof(DisplayObject)))
                {
                    fi.SetValue(this, null);
                }
            }

            InvalidateCache();
        }

        internal override bool PreRender()
        {
            // A hidden container reports success without visiting its children. Otherwise the
            // first child that returns false stops the walk, and that false is passed up.
            if (!Visible)
                return true;

            foreach (var c in children)
                if (!c.PreRender())
                    return false;

            return true;
        }
        internal override void DoDisplay(DisplayParams displayParams)
        {
            bool enableSubmitMask = false;
            int clipDepth = 0;

            // A switch is recorded only when the incoming blend mode is Normal and this
            // container's mode differs: SetBlendMode with this mode now, and a matching entry at
            // the end restores the incoming mode. Like the mask entries, this needs
            // displayParams.displayCallbackList to be set.
            bool blendModeHasChanged = (BlendMode != displayParams.blendMode && displayParams.blendMode == BlendMode.Normal);
            if (blendModeHasChanged)
            {
                DisplayParams dp = new DisplayParams(Matrix.Identity, ColorTransform.Identity, BlendMode, false, displayParams.displayCallbackList, DisplayMode.SetBlendMode);
                displayParams.displayCallbackList.Add(new DisplayCallback(this, dp));
            }

            foreach (var child in children)
            {
                // Hidden, fully transparent and mask-only children are not drawn here; a mask is
                // drawn through the child it masks.
                if (child.Visible && child.Alpha != 0 && !child.IsMask)
                {
                    // A clip layer stays active for following children up to its ClipDepth, and
                    // the first child deeper than that turns masking off. With ClipDepth 10,
                    // children at depths 5 and 10 are clipped, but one at 11 is not.
                    if (enableSubmitMask && child.Depth > clipDepth)
                    {
                        enableSubmitMask = false;
                        DisplayParams dp = new DisplayParams(Matrix.Identity, ColorTransform.Identity, BlendMode.Normal, false, displayParams.displayCallbackList, DisplayMode.DisableMask);
                        displayParams.displayCallbackList.Add(new DisplayCallback(this, dp));
                    }

                    // A child with ClipDepth above zero is itself the mask shape, so it is drawn
                    // between BeginSubmitMask and the EndSubmitMask added after it.
                    if (child.ClipDepth > 0)
                    {
                        DisplayParams dp = new DisplayParams(Matrix.Identity, ColorTransform.Identity, BlendMode.Normal, false, displayParams.displayCallbackList, DisplayMode.BeginSubmitMask);
                        displayParams.displayCallbackList.Add(new DisplayCallback(this, dp));
                    }

                    if (child.Mask != null)
                    {
                        DisplayParams dp = new DisplayParams(Matrix.Identity, ColorTransform.Identity, BlendMode.Normal, false, displayParams.displayCallbackList, DisplayMode.BeginSubmitMask);
                        // The sequence is: begin submitting, draw the mask, end submitting, draw
                        // the child, then disable the mask. dp is a struct, so each Add stores a
                        // copy, and changing displayMode later does not alter entries already
                        // added.
                        displayParams.displayCallbackList.Add(new DisplayCallback(this, dp));

                        DisplayParams dpChild = new DisplayParams();
                        // A mask under this container, or one with no parent, uses the incoming
                        // matrix; any other mask is placed by its own parent's absolute matrix.
                        if (child.Mask.Parent == this || child.Mask.Parent == null)
                        {
                            dpChild.matrix = displayParams.matrix;
                        }
                        else
                        {
                            dpChild.matrix = child.Mask.Parent.GetAbsoluteMatrix();
                        }

                        dpChild.colorTransform = ColorTransform.Identity;
                        dpChild.matrixHasChanged = displayParams.matrixHasChanged;
                        dpChild.displayCallbackList = displayParams.displayCallbackList;
                        child.Mask.Display(dpChild);

                        dp.displayMode = DisplayMode.EndSubmitMask;
                        displayParams.displayCallbackList.Add(new DisplayCallback(this, dp));
                        child.Display(displayParams);

                        dp.displayMode = DisplayMode.DisableMask;
                        displayParams.displayCallbackList.Add(new DisplayCallback(this, dp));
                    }
                    else
                    {
                        child.Display(displayParams);
                    }

                    if (child.ClipDepth > 0)
                    {
                        DisplayParams dp = new DisplayParams(Matrix.Identity, ColorTransform.Identity, BlendMode.Normal, false, displayParams.displayCallbackList, DisplayMode.EndSubmitMask);
                        displayParams.displayCallbackList.Add(new DisplayCallback(this, dp));
                        clipDepth = child.ClipDepth;
                        enableSubmitMask = true;
                    }
                }
            }
            // The hit shape is handled after all children.
            DoHitShape(displayParams);

            // Clip masking that is still on after the last child is switched off here.
            if (enableSubmitMask)
            {
                DisplayParams dp = new DisplayParams(Matrix.Identity, ColorTransform.Identity, BlendMode.Normal, false, displayParams.displayCallbackList, DisplayMode.DisableMask);
                displayParams.displayCallbackList.Add(new DisplayCallback(this, dp));
            }

            if (blendModeHasChanged)
            {
                DisplayParams dp = new DisplayParams(Matrix.Identity, ColorTransform.Identity, displayParams.blendMode, false, displayParams.displayCallbackList, DisplayMode.SetBlendMode);
                displayParams.displayCallbackList.Add(new DisplayCallback(this, dp));
            }
        }

        /// <summary>
        /// Search topMost object, which matchs the position described by ray, from children recursively.
        /// </summary>
        internal override DisplayObject GetTopMost(Matrix matrix, Line3 ray, bool mask = false)
        {
            if (!Visible)
                return null;
            if (IsMask && !mask)
                return null;
            // When there is a hit rect or a hit shape with valid bounds, the base class test
            // decides and children are not visited.
            if (HitRect.IsValid || (hitShape != null && hitShape.LocalBounds.IsValid))
                return base.GetTopMost(matrix, ray, mask);

            // do not calc GetAbsoluteMatrix of self, for better performance
            Matrix newMatrix = Matrix * matrix;

            // For a masked container, the ray must also hit the mask, tested with the mask
            // parent's absolute matrix (identity when it has no parent); otherwise nothing here
            // counts as hit.
            if (Mask != null)
            {
                Matrix parent = Matrix.Identity;
                if (Mask.Parent != null)
                    //!! I'm not sure mask.Parent is the display object which really masks me,
                    //!! When mask parent is different with me.
                    parent = Mask.Parent.GetAbsoluteMatrix();

                if (Mask.GetTopMost(parent, ray, true) == null)
                    return null;
            }

            List<DisplayObject> hitObjects = new List<DisplayObject>();

            int clipDepth = 0;
            bool doClip = false;
            bool testHit = true;

            // Children are visited bottom to top. A clip child's own hit is not collected; it
            // decides whether later children within its ClipDepth may count, and the first child
            // beyond that depth turns testing back on.
            foreach (var child in Children)
            {
                if (!child.Visible)
                    continue;
                if (doClip && child.Depth > clipDepth)
                {
                    doClip = false;
                    testHit = true;
                }
                DisplayObject hit = child.GetTopMost(newMatrix, ray, false);
                if (child.ClipDepth > 0)
                {
                    clipDepth = child.ClipDepth;
                    doClip = true;
                    testHit = hit != null;
                }
                else if (hit != null && testHit)
                {
                    hitObjects.Add(hit);
                }
            }

            DisplayObject validHitObject = null;
            DisplayObject invalidHitObject = null;
            bool testRenderBugFix = hitObjects.Count > 0;
            // Hits are scanned from the topmost down for one that can handle touch. If none can,
            // invalidHitObject ends as the bottom-most hit.
            for (int i = hitObjects.Count - 1; i >= 0; i--)
            {
                invalidHitObject = hitObjects[i];
                if (invalidHitObject.CanHandleTouchEvents())
                {
                    validHitObject = invalidHitObject;
                    break;
                }
            }

            // With MouseChildren off, any child hit is reported as this container.
            if (invalidHitObject != null && !MouseChildren)
                return this;

            if (validHitObject != null)
            {
                return validHitObject;
            }

            // If there are hits but none can handle touch, the container itself is returned when
            // it can handle touch; otherwise the bottom-most hit is returned. The result is null
            // when nothing was hit.
            if (testRenderBugFix && CanHandleTouchEvents())
                return this;

            return invalidHitObject;
        }


        internal override void Trace(string padding)
        {
            base.Trace(padding);

            foreach (var child in children)
                child.Trace(padding + "  ");
        }

        public override Rectangle UpdateLocalBounds()
        {
            // Each child's bounds are transformed by its Matrix into this container's space, and
            // invalid ones are skipped. With no valid child, the starting rectangle is returned as
            // is.
            Rectangle ret = new Rectangle(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);

            foreach (var child in Children)
            {
                Rectangle childBounds = TransformBounds(child.LocalBounds, child.Matrix);
                if (childBounds.IsValid)
                    ret.Expand(childBounds);
            }

            return ret;
        }

        internal override void SetStage(Stage value)
        {
            // Iterates a snapshot, so changes to the child list during propagation do not break
            // the loop. Children receive the stage before this object does.
            foreach (var obj in children.ToArray())
                obj.Stage = value;

            base.SetStage(value);
        }

        public override void Dispose()
        {
            // This object is disposed first, then every child, and then the list is emptied.
            base.Dispose();
            foreach (var child in children)
            {
                child.Dispose();
            }
            children.Clear();
        }
    }
}
