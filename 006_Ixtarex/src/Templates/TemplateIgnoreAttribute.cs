using System;

namespace Ixtarex.Templates
{
    /// <summary>
    /// TemplateIgnore(true) leaves a member out of templates; TemplateIgnore(false) puts in one
    /// that is not public or has no public setter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method)]
    public class TemplateIgnoreAttribute : Attribute
    {
        public TemplateIgnoreAttribute(bool ignore = true)
        {
            Ignore = ignore;
        }

        public bool Ignore { get; }
    }
}
