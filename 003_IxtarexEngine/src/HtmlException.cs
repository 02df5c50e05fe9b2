using System;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Thrown when HTML text is malformed, such as unbalanced tag brackets on a credits line.
    /// </summary>
    public class HtmlException : Exception
    {
        public HtmlException(string message)
            : base(message)
        {
        }
    }
}
