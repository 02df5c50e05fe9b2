using System;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Marks a class whose fast-access tokens are generated; Initializer names the expression the
    /// generated code resolves them from.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class FastTokenAttribute : Attribute
    {
        public FastTokenAttribute(string initializer = null)
        {
            Initializer = initializer;
        }

        public string Initializer { get; set; }
    }
}
