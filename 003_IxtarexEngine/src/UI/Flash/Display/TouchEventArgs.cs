/*
 * Touch event data: the kind of touch, which touch it is, whether it is the primary touch, and its
 * position in local and stage coordinates. By default it bubbles and can be cancelled.
 */
using Ixtarex.Engine.UI.Flash.Events;

namespace Ixtarex.Engine.UI.Flash.Display
{
    public class TouchEventArgs : Event
    {
        /// <summary>
        /// One value for each touch dispatcher on interactive objects: begin, move, end, out, over,
        /// tap and hold.
        /// </summary>
        public enum TouchType { BEGIN, MOVE, END, OUT, OVER, TAP, HOLD };

        public readonly TouchType Type;
        public readonly int TouchID;
        public readonly bool PrimaryTouch;
        public readonly Vector2 LocalPos;

        public readonly Vector2 StagePos;

        public TouchEventArgs(TouchType type, bool bubbles = true,
                              bool cancelable = true, int touchID = 0,
                              bool primaryTouch = false, Vector2 localPos = new Vector2(),
                              Vector2 stagePos = new Vector2()
        ) : base(bubbles, cancelable)
        {
            Type = type;
            TouchID = touchID;
            PrimaryTouch = primaryTouch;
            LocalPos = localPos;
            StagePos = stagePos;
        }
    }
}
