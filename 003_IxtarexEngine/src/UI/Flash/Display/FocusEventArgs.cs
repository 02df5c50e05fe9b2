/*
 * Focus event data that adds nothing to the base event; it bubbles by default and cannot be
 * cancelled.
 */
using Ixtarex.Engine.UI.Flash.Events;

namespace Ixtarex.Engine.UI.Flash.Display
{
    public class FocusEventArgs : Events.Event
    {
        public FocusEventArgs(bool bubbles = true,
                              bool cancelable = false
        ) : base(bubbles, cancelable)
        {
        }
    }
}
