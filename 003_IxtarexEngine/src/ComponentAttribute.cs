/*
 * Defines attributes that tag component classes and members with metadata. ComponentGroupTable
 * looks for CachedOverride on methods of Component.
 */
using System;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Declares whether this component should be kept in headless mode.
    /// </summary>
    public class KeepInHeadlessModeAttribute : Attribute {
        public bool Keep {get; private set;}

        /// <summary>
        /// Keep defaults to true, so a bare [KeepInHeadlessMode] marks the component as kept.
        /// </summary>
        public KeepInHeadlessModeAttribute(bool keep = true) {
            Keep = keep;
        }
    }

    public class EditorOnlyAttribute : Attribute
    {
    }

    public class PassCheckSumAttribute : Attribute
    {
        public PassCheckSumAttribute()
        {
        }
    }

    public class ComponentAttribute : Attribute
    {
        public string CategoryAndName { get; private set; }
        public bool Hidden { get; private set; }
        public string DefaultIcon { get; private set; }

        public ComponentAttribute(string categoryAndName, bool hidden = false, bool exposed = false, bool sortComponents = true)
        {
            this.CategoryAndName = categoryAndName;
            this.Hidden = hidden;
        }
    }

    /// <summary>
    /// When a component type overrides a Component method carrying this attribute,
    /// ComponentGroupTable adds that type to a group keyed by the base method.
    /// </summary>
    public class CachedOverrideAttribute : Attribute
    {
        public CachedOverrideAttribute()
        {
        }
    }
}
