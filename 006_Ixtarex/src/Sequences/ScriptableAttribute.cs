using System;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Marks a type or member that sequences may reach. A sequence binds only events that carry it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Event | AttributeTargets.Field | AttributeTargets.Delegate)]
    public class ScriptableAttribute : Attribute
    {
    }
}
