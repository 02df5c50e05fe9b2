/*
 * Runs one owner's sequence from a queue in which each entry is either an action block input to
 * run, with event values set first, or a state to change to. Entering a state queues its enter
 * input and attaches its listed events, and leaving it detaches them, so only the current state's
 * events add work. Events and block outputs only enqueue. Update drains the queue, and when the
 * sequence has a DebugContext it stops at breakpoints until Resume or Step.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Runs a sequence for one owner. State entries and events queue flow; Update runs the queue:
    /// each input runs its action block, whose set outputs queue the inputs they lead to. An event
    /// output's values are set just before each input it leads to runs.
    /// </summary>
    public class SequenceHost : IScriptContext, IDisposable
    {
        readonly IScriptComponent owner;
        readonly StateMachine stateMachine;
        /// <summary>
        /// Input null marks a change to state Goto; otherwise Values, when set, are written just
        /// before the input runs, one dictionary shared by every input an event output leads to.
        /// </summary>
        readonly Queue<(Block.Connection Input, string Goto, Dictionary<Block.Connection, object> Values)> pending = new Queue<(Block.Connection, string, Dictionary<Block.Connection, object>)>();
        /// <summary>
        /// Holds one remover per handler Attach added, so DetachEvents takes off exactly those
        /// delegates.
        /// </summary>
        readonly List<Action> detachEvents = new List<Action>();
        Sequence sequence;
        /// <summary>
        /// paused stops Update and leaves the stopped entry at the head; resuming lets that entry
        /// pass the breakpoint check once; stepping makes the next action block stop.
        /// </summary>
        bool paused, resuming, stepping;

        public event EventHandler<PropertyChangedEventArgs> CurrentSequenceExecutedChanged;

        public SequenceHost(IScriptComponent owner, StateMachine stateMachine)
        {
            this.owner = owner;
            this.stateMachine = stateMachine;
            stateMachine.ExitState += StateMachine_ExitState;
            stateMachine.EnterState += StateMachine_EnterState;
        }

        public IScriptComponent GetScriptOwner()
        {
            return owner;
        }

        /// <summary>
        /// Only changes which state a later StateMachine.Start enters, null for no sequence; the
        /// current state and queued entries stay as they are.
        /// </summary>
        public void SetSequence(Sequence sequence)
        {
            var old = this.sequence;
            this.sequence = sequence;
            stateMachine.InitialState = sequence == null ? null : sequence.StartState;
            if (CurrentSequenceExecutedChanged != null)
                CurrentSequenceExecutedChanged(this, new PropertyChangedEventArgs(old, sequence));
        }

        public void Update(float deltaTime)
        {
            // Entries queued while the loop runs, by block outputs or state changes, run in this
            // same call.
            while (!paused && pending.Count > 0)
            {
                var next = pending.Peek();
                if (next.Input == null)
                {
                    pending.Dequeue();
                    stateMachine.ChangeState(next.Goto);
                    continue;
                }
                var block = (ActionBlock)next.Input.Block;
                // The entry is peeked, not dequeued, so after a stop it is still at the head, and
                // Resume's flag lets it through once; Goto entries never stop.
                if (sequence.DebugContext != null && !resuming && (block.Breakpoint || stepping))
                {
                    paused = true;
                    stepping = false;
                    sequence.DebugContext.OnBreakpointReached(block);
                    return;
                }
                resuming = false;
                pending.Dequeue();
                if (next.Values != null)
                {
                    foreach (var value in next.Values)
                        value.Key.SetValue(value.Value, this);
                }
                Run(block, next.Input);
            }
        }

        void Run(ActionBlock block, Block.Connection input)
        {
            var result = new RunResult();
            if (sequence.Profile)
                Profiler.PushEvent(block.GetType().Name);
            try
            {
                block.Run(input, this, result);
            }
            finally
            {
                if (sequence.Profile)
                    Profiler.PopEvent();
            }
            // Outputs queue their linked inputs only after the block returns, with no values,
            // behind anything already queued.
            foreach (var output in result.Outputs)
                Follow(output, null);
        }

        void Follow(Block.Connection output, Dictionary<Block.Connection, object> values)
        {
            foreach (var input in output.Links)
                pending.Enqueue((input, null, values));
        }

        /// <summary>
        /// Goes on from a breakpoint; the block stopped at runs first.
        /// </summary>
        public void Resume()
        {
            if (paused)
            {
                paused = false;
                resuming = true;
            }
        }

        /// <summary>
        /// Goes on from a breakpoint to the next block run. False when not stopped.
        /// </summary>
        public bool Step()
        {
            if (!paused)
                return false;
            Resume();
            // Set after Resume, so the resumed block runs and the next action block after it
            // stops.
            stepping = true;
            return true;
        }

        public void scriptContext_EventTriggered(object sender, EventTriggeredEventArgs e)
        {
            if (e.Context != null && e.Context != this)
                return;
            Follow(e.Output, e.Values);
        }

        void StateMachine_ExitState(object sender, StateChangedEventArgs e)
        {
            DetachEvents();
        }

        void StateMachine_EnterState(object sender, StateChangedEventArgs e)
        {
            if (sequence == null)
                return;
            SequenceState state = sequence.States[e.NewState];
            if (state.Enter != null)
                pending.Enqueue((state.Enter, null, null));
            foreach (var sequenceEvent in state.Events)
                Attach(sequenceEvent);
        }

        void Attach(SequenceEvent sequenceEvent)
        {
            // With no component the event is looked up on the owner itself; otherwise it is looked
            // up on that component of the named object, with a null object name passed as empty.
            object target = sequenceEvent.Component == null ? owner : owner.GetGameObjectComponent(sequenceEvent.Object ?? "", sequenceEvent.Component);
            if (target == null)
                throw new SequenceException("No " + sequenceEvent.Component + " on object '" + sequenceEvent.Object + "'");
            EventInfo info = sequence.Reflection.GetEvent(target.GetType(), sequenceEvent.Event, sequence.AnyEvent);
            if (info == null)
                throw new SequenceException("No scriptable event " + sequenceEvent.Event + " on " + target.GetType().FullName);

            // The handler only queues, the run input before the state change; with both set, the
            // run block executes first, but its outputs queue behind the change.
            EventHandler raised = (sender, args) =>
            {
                if (sequenceEvent.Run != null)
                    pending.Enqueue((sequenceEvent.Run, null, null));
                if (sequenceEvent.Goto != null)
                    pending.Enqueue((null, sequenceEvent.Goto, null));
            };
            Delegate handler;
            try
            {
                // Binding the lambda's method and closure to the event's delegate type works only
                // when that signature can take (object, EventArgs); otherwise ArgumentException is
                // thrown.
                handler = Delegate.CreateDelegate(info.EventHandlerType, raised.Target, raised.Method);
            }
            catch (ArgumentException exception)
            {
                throw new SequenceException("Event " + sequenceEvent.Event + " does not take (object, EventArgs)", exception);
            }
            info.AddEventHandler(target, handler);
            // The remover keeps the same target and delegate instance, since removal needs the
            // delegate that was added.
            detachEvents.Add(() => info.RemoveEventHandler(target, handler));
        }

        void DetachEvents()
        {
            foreach (var detach in detachEvents)
                detach();
            detachEvents.Clear();
        }

        public void Dispose()
        {
            stateMachine.ExitState -= StateMachine_ExitState;
            stateMachine.EnterState -= StateMachine_EnterState;
            DetachEvents();
            pending.Clear();
        }
    }
}
