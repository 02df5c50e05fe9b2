using System;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Marks a component whose members are called from the network and game threads alike.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizedAspectAttribute : Attribute
    {
    }
}
