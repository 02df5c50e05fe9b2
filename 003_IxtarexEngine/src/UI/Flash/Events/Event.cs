using Ixtarex.Engine.UI.Flash.Display;
using System;

namespace Ixtarex.Engine.UI.Flash.Events
{
    /// <summary>
    /// Base of the display list events: whether it bubbles, its target and the object whose
    /// handlers run now, and the stop flags that DisplayObject's dispatch honours.
    /// </summary>
    public class Event : EventArgs
    {
        public bool Bubbles { get; private set; }
        public bool Cancelable { get; private set; }
        public DisplayObject Target { get; internal set; }
        public DisplayObject CurrentTarget { get; internal set; }

        internal bool PropagationStopped { get; private set; }
        internal bool ImmediatePropagationStopped { get; private set; }

        public Event(bool bubbles, bool cancelable)
        {
            Bubbles = bubbles;
            Cancelable = cancelable;
        }

        /// <summary>
        /// No handler of a later object runs.
        /// </summary>
        public void StopPropagation()
        {
            PropagationStopped = true;
        }

        /// <summary>
        /// No further handler runs, not even the remaining ones of the current object.
        /// </summary>
        public void StopImmediatePropaggation()
        {
            PropagationStopped = true;
            ImmediatePropagationStopped = true;
        }
    }

    public delegate void TouchEventHandler(object sender, TouchEventArgs e);

    public delegate void FocusEventHandler(object sender, FocusEventArgs e);
}
