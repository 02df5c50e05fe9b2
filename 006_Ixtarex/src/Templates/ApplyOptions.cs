using System;

namespace Ixtarex.Templates
{
    /// <summary>
    /// What applying a template to existing objects does. Objects a template creates are always
    /// linked to the nodes they come from.
    /// </summary>
    [Flags]
    public enum ApplyOptions
    {
        None = 0,
        /// <summary>
        /// Links existing objects to the nodes applied to them (ITemplatable.Template and
        /// TemplateLayer) and marks the values those nodes override as overrides.
        /// </summary>
        Templates = 1,
        /// <summary>
        /// Applies the template's child objects and components, not only the object's own values.
        /// </summary>
        ObjectComponents = 2,
        /// <summary>
        /// Creates the child objects and components the template has and the object has not.
        /// </summary>
        Create = 4,
        /// <summary>
        /// Keeps the children the template does not name; without it they are removed.
        /// </summary>
        PersistentOnly = 8,
        /// <summary>
        /// Sets the references to other objects of the tree once the whole tree is applied.
        /// </summary>
        ResolveReferences = 16,
        Default = Templates | ObjectComponents | Create | ResolveReferences,
    }
}
