/*
 * An error in loading or running a sequence; when made from a block, Block keeps that block and
 * the message starts with its Id.
 */
using System;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// A sequence that cannot be loaded or run.
    /// </summary>
    public class SequenceException : Exception
    {
        /// <summary>
        /// Stays null for the two message-only constructors.
        /// </summary>
        public Block Block { get; private set; }

        public SequenceException(string message) : base(message)
        {
        }

        public SequenceException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public SequenceException(Block block, string message) : base("Block " + block.Id + ": " + message)
        {
            Block = block;
        }
    }
}
