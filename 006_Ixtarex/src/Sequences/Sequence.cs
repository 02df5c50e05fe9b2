using System;
using System.Collections.Generic;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// A loaded .seq file: its blocks, linked, and its states.
    /// </summary>
    public class Sequence : IDisposable
    {
        internal readonly List<Block> Blocks = new List<Block>();
        internal readonly Dictionary<string, SequenceState> States = new Dictionary<string, SequenceState>();
        internal string StartState;
        internal bool Profile;
        internal bool AnyEvent;
        internal SequenceReflection Reflection;

        public string SourcePath { get; internal set; }

        /// <summary>
        /// Set when the sequence was loaded for debugging; its blocks may then stop at breakpoints.
        /// </summary>
        public SequenceDebugContext DebugContext { get; internal set; }

        public void Init(IScriptContext context)
        {
            foreach (var block in Blocks)
                block.Init(context);
        }

        public void OnStop(IScriptContext context)
        {
            foreach (var block in Blocks)
                block.OnStop(context);
        }

        public void Dispose()
        {
            foreach (var block in Blocks)
                block.ForgetAll();
        }
    }

    /// <summary>
    /// A state: the input run on entering it and the events it listens to while current.
    /// </summary>
    internal class SequenceState
    {
        public string Name;
        public Block.Connection Enter;
        public readonly List<SequenceEvent> Events = new List<SequenceEvent>();
    }

    /// <summary>
    /// An event of the owner, or of a component (full type name) on a named object, that runs an
    /// input and/or goes to a state.
    /// </summary>
    internal class SequenceEvent
    {
        public string Event;
        public string Object;
        public string Component;
        public Block.Connection Run;
        public string Goto;
    }

    public class SequenceDebugContext
    {
        public event EventHandler<InstanceEventArgs> BreakpointReached;
        public event EventHandler Continue;
        public event EventHandler Step;

        internal void OnBreakpointReached(Block block)
        {
            if (BreakpointReached != null)
                BreakpointReached(this, new InstanceEventArgs(block));
        }

        public void OnContinue()
        {
            if (Continue != null)
                Continue(this, EventArgs.Empty);
        }
    }
}
