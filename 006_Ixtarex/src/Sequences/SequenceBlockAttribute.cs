using System;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Names a block type; a .seq file picks the block by this name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class SequenceBlockAttribute : Attribute
    {
        public string Name { get; private set; }
        public string Category { get; private set; }

        public SequenceBlockAttribute(string name, string category)
        {
            Name = name;
            Category = category;
        }
    }

    /// <summary>
    /// A block property that a .seq file may set by name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class BlockPropertyAttribute : Attribute
    {
    }
}
