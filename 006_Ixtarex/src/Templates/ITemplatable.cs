using System.Collections.Generic;

namespace Ixtarex.Templates
{
    /// <summary>
    /// An object of a template tree: it keeps the template node it was built from, the names of
    /// the values it overrides, and its named children.
    /// </summary>
    public interface ITemplatable
    {
        TObject DefaultTemplate { get; }

        TObject Template { get; set; }

        string TemplateLayer { get; set; }

        /// <summary>
        /// The converter used for this object in place of the registered ones, when set.
        /// </summary>
        ITemplateConverter TemplateConverter { get; set; }

        void SetTemplateOverride(TName name, bool value);

        bool GetTemplateOverride(TName name);

        IEnumerable<TName> GetTemplateOverrides();

        IEnumerable<string> GetTemplateChildren();

        ITemplatable GetTemplateChild(string name);

        /// <summary>
        /// Takes in a child made for the name, or removes the child of that name when null.
        /// </summary>
        void SetTemplateChild(string name, ITemplatable child);

        ITemplatable GetTemplateParent();
    }
}
