using System;

namespace Ixtarex.Engine
{
    /// <summary>
    /// The renderer could not do what was asked (a texture that does not load, ...).
    /// </summary>
    public class GraphicsException : Exception
    {
        public GraphicsException(string message) : base(message) { }
    }
}
