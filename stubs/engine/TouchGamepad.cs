// Stand-in for the host touch screen device: the host (or a test) adds touch events, which are
// kept while recording is on until ClearEvents. Positions are normalized to the screen (0..1).
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    public class TouchGamepad
    {
        public struct TouchEvent
        {
            public ulong touchId;
            public Vector2 position;
            /// <summary>0 begin, 1 move, 2 end.</summary>
            public int eventType;
        }

        public struct TouchInfo
        {
            public ulong touchId;
            public Vector2 position;
        }

        private static readonly List<TouchEvent> events = new List<TouchEvent>();
        private bool recordEvents;

        public void SetRecordEvents(bool record)
        {
            recordEvents = record;
        }

        public void AddEvent(TouchEvent ev)
        {
            lock (events)
            {
                if (recordEvents)
                    events.Add(ev);
            }
        }

        public int GetNumEvents()
        {
            lock (events)
                return events.Count;
        }

        public TouchEvent GetEvent(int index)
        {
            lock (events)
                return events[index];
        }

        public void ClearEvents()
        {
            lock (events)
                events.Clear();
        }
    }
}
