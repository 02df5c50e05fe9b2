namespace Ixtarex.Sequences
{
    /// <summary>
    /// A block that the flow runs through its inputs; its run sets the outputs to follow.
    /// </summary>
    public abstract class ActionBlock : Block
    {
        protected Connection AddInput(string name)
        {
            return Add(new Connection(this, name, ConnectionKind.Input));
        }

        protected Connection AddOutput(string name)
        {
            return Add(new Connection(this, name, ConnectionKind.Output));
        }

        protected Connection AddEventOutput(string name)
        {
            return Add(new Connection(this, name, ConnectionKind.EventOutput));
        }

        public abstract void Run(Connection input, IScriptContext context, RunResult result);
    }
}
