using System;

namespace Ixtarex.Templates
{
    /// <summary>
    /// Names the templated member a member left out of templates is stored through.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class TemplatePropertyDependencyAttribute : Attribute
    {
        public TemplatePropertyDependencyAttribute(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; }
    }
}
