using System;

namespace Ixtarex.Util
{
    /// <summary>
    /// Marks a field or property to be serialized (Ignore false) or skipped (Ignore true).
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class SerializeAttribute : Attribute
    {
        public SerializeAttribute(bool ignore = false)
        {
            Ignore = ignore;
        }

        public bool Ignore { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class SerializeIgnoreAttribute : Attribute
    {
        public bool Ignore { get { return true; } }
    }
}
