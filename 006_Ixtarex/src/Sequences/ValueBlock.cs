using System;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// A block that gives a value to the parameters linked to its result.
    /// </summary>
    public abstract class ValueBlock : Block
    {
        public abstract object Get(IScriptContext context);

        public virtual bool CanWrite
        {
            get { return false; }
        }

        public abstract Type DataType { get; }
    }
}
