using System.Collections.Generic;

namespace Ixtarex.Sequences
{
    public enum BehaviorTreeFlowResult
    {
        Success,
    }

    /// <summary>
    /// What an action block's run hands on: the flow outputs to follow next.
    /// </summary>
    public class RunResult
    {
        internal readonly List<Block.Connection> Outputs = new List<Block.Connection>();

        public void Set(Block.Connection output, BehaviorTreeFlowResult flowResult, bool triggerOutput)
        {
            if (triggerOutput)
                Outputs.Add(output);
        }
    }
}
