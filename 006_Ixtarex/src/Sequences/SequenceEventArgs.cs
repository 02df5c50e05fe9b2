using System;
using System.Collections.Generic;

namespace Ixtarex.Sequences
{
    public delegate void StateChangedDelegate(object sender, StateChangedEventArgs e);

    public class StateChangedEventArgs : EventArgs
    {
        public string OldState { get; private set; }
        public string NewState { get; private set; }

        public StateChangedEventArgs(string oldState, string newState)
        {
            OldState = oldState;
            NewState = newState;
        }
    }

    public delegate void EventTriggeredEventHandler(object sender, EventTriggeredEventArgs e);

    /// <summary>
    /// A block fires one of its event outputs. Values gives results to set before the flow goes
    /// on; a null Context reaches every context listening to the block.
    /// </summary>
    public class EventTriggeredEventArgs : EventArgs
    {
        public Block.Connection Output { get; private set; }
        public IScriptContext Context { get; private set; }
        public Dictionary<Block.Connection, object> Values { get; private set; }

        public EventTriggeredEventArgs(Block.Connection output, IScriptContext context, Dictionary<Block.Connection, object> values)
        {
            Output = output;
            Context = context;
            Values = values;
        }
    }

    /// <summary>
    /// Names the instance an event is about, such as the block a breakpoint stopped at.
    /// </summary>
    public class InstanceEventArgs : EventArgs
    {
        public object Instance { get; private set; }

        public InstanceEventArgs(object instance)
        {
            Instance = instance;
        }
    }

    public class PropertyChangedEventArgs : EventArgs
    {
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }

        public PropertyChangedEventArgs(object oldValue, object newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
    }
}
