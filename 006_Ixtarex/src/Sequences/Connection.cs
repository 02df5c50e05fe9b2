using System.Collections.Generic;

namespace Ixtarex.Sequences
{
    internal enum ConnectionKind
    {
        /// <summary>Flow in: running an action block.</summary>
        Input,
        /// <summary>Flow out, followed when a run sets it.</summary>
        Output,
        /// <summary>Flow out that the block fires on its own, through EventTriggered.</summary>
        EventOutput,
        /// <summary>Data in, read from the result it is linked to.</summary>
        Parameter,
        /// <summary>Data out.</summary>
        Result,
    }

    public abstract partial class Block
    {
        /// <summary>
        /// A port of a block. It is nested in Block so that blocks written inside another
        /// namespace that has a Connection of its own still reach this one by the short name.
        /// </summary>
        public class Connection
        {
            readonly Dictionary<IScriptContext, object> values = new Dictionary<IScriptContext, object>();

            /// <summary>
            /// Flow ports: the inputs they lead to. A parameter: the one result it reads.
            /// </summary>
            internal readonly List<Connection> Links = new List<Connection>();

            public Block Block { get; private set; }
            public string Name { get; private set; }
            internal ConnectionKind Kind { get; private set; }

            internal Connection(Block block, string name, ConnectionKind kind)
            {
                Block = block;
                Name = name;
                Kind = kind;
            }

            public bool Connected
            {
                get { return Links.Count > 0; }
            }

            /// <summary>
            /// A parameter gives the value of its linked result, or null when unlinked. A result
            /// of a value block is that block's Get; any other result is what was last set for
            /// the context.
            /// </summary>
            public object GetValue(IScriptContext context)
            {
                if (Kind == ConnectionKind.Parameter)
                    return Connected ? Links[0].GetValue(context) : null;
                var valueBlock = Block as ValueBlock;
                if (valueBlock != null)
                    return valueBlock.Get(context);
                object value;
                values.TryGetValue(context, out value);
                return value;
            }

            public void SetValue(object value, IScriptContext context)
            {
                values[context] = value;
            }

            /// <summary>
            /// Drops the value held for a context, or every value for null.
            /// </summary>
            internal void Forget(IScriptContext context)
            {
                if (context == null)
                    values.Clear();
                else
                    values.Remove(context);
            }
        }
    }
}
