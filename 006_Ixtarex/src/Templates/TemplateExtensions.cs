using System;
using System.IO;

namespace Ixtarex.Templates
{
    public static class TemplateExtensions
    {
        public enum LoadError
        {
            None,
            /// <summary>
            /// The template stands in for a file that was not found.
            /// </summary>
            FileNotFound,
        }

        public static LoadError GetLoadError(this TObject template)
        {
            return template.LoadError;
        }

        public static void SetLoadError(this TObject template, LoadError error)
        {
            template.LoadError = error;
        }

        /// <summary>
        /// The node's value as T, or the default when there is no node or it holds no value.
        /// </summary>
        public static T GetValue<T>(this TNode node, T defaultValue)
        {
            var value = node as TValue;
            if (value == null || value.IsReference)
                return defaultValue;
            return (T)value.GetValue(typeof(T));
        }

        public static T GetValue<T>(this TNode node)
        {
            return node.GetValue(default(T));
        }

        public static bool IsTemplated(this ITemplatable instance)
        {
            return instance.Template != null;
        }

        /// <summary>
        /// The template the object comes from in the end: the last base of its template.
        /// </summary>
        public static TObject GetDeclaringTemplate(this ITemplatable instance)
        {
            return instance.Template?.LastBase() as TObject;
        }

        /// <summary>
        /// True for a template read from an imported scene file (.dae, .bdae).
        /// </summary>
        public static bool IsColladaNode(this TObject template)
        {
            var source = template.SourceName;
            return source != null && (source.EndsWith(".dae", StringComparison.OrdinalIgnoreCase) || source.IndexOf(".bdae", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// A template of what the object overrides of the template it comes from, derived from
        /// that template; children not from a template are given whole.
        /// </summary>
        public static TObject CreateOverrideTemplate(this ITemplatable instance)
        {
            var context = new TemplateContext(true) { OverridesOnly = true };
            var template = (TObject)context.Run(instance, ApplyOptions.None, () => context.ToTemplate(instance));
            if (instance.Template != null)
                template.DeclaredBase = instance.GetDeclaringTemplate();
            return template;
        }

        /// <summary>
        /// The template to save a tree as: the root whole, each object built from a template file
        /// as that file and its overrides.
        /// </summary>
        public static TObject CreateTemplateFromRoot(this ITemplatable root)
        {
            return root.CreateOverrideTemplate();
        }

        /// <summary>
        /// Unlinks the object from its own template, leaving it linked to that template's base.
        /// </summary>
        public static void BreakTopLevelTemplate(this ITemplatable instance)
        {
            if (instance.Template != null)
                instance.Template = instance.Template.Base as TObject;
        }
    }
}
