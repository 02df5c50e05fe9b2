using System;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// The current state of a sequence and the events around each change; the owner is the
    /// sender of every event.
    /// </summary>
    public class StateMachine : IStateMachine
    {
        readonly object owner;

        public StateMachine(object owner)
        {
            this.owner = owner;
        }

        public string State { get; private set; }

        /// <summary>
        /// The state Start enters; set by the host from its sequence.
        /// </summary>
        internal string InitialState { get; set; }

        public event StateChangedDelegate ChangingState;
        public event StateChangedDelegate ExitState;
        public event StateChangedDelegate EnterState;
        public event StateChangedDelegate PostEnterState;
        public event EventHandler SequenceStart;

        public void Start()
        {
            if (SequenceStart != null)
                SequenceStart(owner, EventArgs.Empty);
            if (InitialState != null)
                ChangeState(InitialState);
        }

        internal void ChangeState(string state)
        {
            var args = new StateChangedEventArgs(State, state);
            if (ChangingState != null)
                ChangingState(owner, args);
            if (State != null && ExitState != null)
                ExitState(owner, args);
            State = state;
            if (EnterState != null)
                EnterState(owner, args);
            if (PostEnterState != null)
                PostEnterState(owner, args);
        }
    }
}
