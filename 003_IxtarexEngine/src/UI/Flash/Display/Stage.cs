/*
 * Root container of the display list for one SWF component. It owns the stage size and raises a
 * resize event only when the size really changes. It is told of every add or remove in the
 * hierarchy, forwards each as an event, and keeps an ordered list of the objects that need
 * per-frame advancing. DoAdvance walks that list, and GetObjectUnderPoint turns a screen point
 * into a ray for the hit search.
 */
using Ixtarex.Engine.UI.Flash.Geom;
using System.Collections.Generic;
using System;
using Ixtarex.Collections;

namespace Ixtarex.Engine.UI.Flash.Display
{
    public class HierarchyChangedEventArgs : EventArgs
    {
        public DisplayObject DisplayObject { get; private set; }
        public bool Added { get; private set; }
        public HierarchyChangedEventArgs(DisplayObject displayObject, bool added)
        {
            this.DisplayObject = displayObject;
            this.Added = added;
        }
    }

    public class Stage : DisplayObjectContainer
    {
        public delegate void StageResizedDelegate(object sender, System.EventArgs e);
        public event StageResizedDelegate StageResized;

        public delegate void HierarchyChangedDelegate(object sender, HierarchyChangedEventArgs e);
        public event HierarchyChangedDelegate HierarchyChanged;



        public Rectangle StageRect
        {
            get;
            private set;
        }
        public Vector2 StageSize
        {
            get
            {
                return new Vector2(StageRect.Width, StageRect.Height);
            }
        }
        public int StageWidth
        {
            get
            {
                return (int)StageRect.Width;
            }
        }
        public int StageHeight
        {
            get
            {
                return (int)StageRect.Height;
            }
        }

        public World World
        {
            get { return Component.World; }
        }

        public SWFComponent Component { get; private set; }

        /// <summary>
        /// Holds only objects whose NeedsAdvance is set, in the order given by the display-object
        /// comparer, which is the order DoAdvance walks.
        /// </summary>
        OrderedSet<DisplayObject> updateList = new OrderedSet<DisplayObject>(new DisplayObjectOrderComparer());

        internal Stage(SWFComponent component)
        {
            // The root refers to itself as its stage.
            Stage = this;
            Component = component;
        }

        internal void Resize(int width, int height)
        {
            // Repeated calls with the same size raise no event. The new rectangle always starts at
            // the origin.
            if (width != StageWidth || height != StageHeight)
            {
                StageRect = new Rectangle(0, 0, width, height);
                StageResized?.Invoke(this, new System.EventArgs());
            }
        }

        internal void OnHierarchyChanged(DisplayObject displayObject, bool added)
        {
            HierarchyChanged?.Invoke(this, new HierarchyChangedEventArgs(displayObject, added));

            // The event fires for every change, but the update list tracks only objects needing
            // advance. NeedsAdvance is read at the time of the change.
            if (displayObject.NeedsAdvance)
            {
                if (added)
                {
                    updateList.Add(displayObject);
                }
                else
                {
                    updateList.Remove(displayObject);
                }
            }
        }

        public void DoAdvance(ref TimeSpan dt)
        {
            foreach (DisplayObject displayObject in updateList)
            {
                displayObject.Advance(ref dt);
            }
        }

        public DisplayObject GetObjectUnderPoint(Vector2 screenPos)
        {
            Vector2 camPos = screenPos;
            Line3 ray = new Line3();
            // The ray runs from an eye point in front of the stage centre, CameraDistance back
            // along negative z, to the screen point on the z = 0 plane. Example: an 800 by 600
            // stage with distance 1000 starts the ray at (400, 300, -1000). Odd sizes round the
            // centre down through integer division.
            ray.Start = new Vector3(StageWidth / 2, StageHeight / 2, -Component.CameraDistance);
            ray.End = new Vector3(camPos.X, camPos.Y, 0);
            return GetTopMost(Ixtarex.Engine.UI.Flash.Geom.Matrix.Identity, ray);
        }
    }
}
