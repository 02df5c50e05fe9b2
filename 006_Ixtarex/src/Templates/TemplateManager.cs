using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Templates
{
    /// <summary>
    /// The loaded template files, shared by name and counted by use, and the converters and error
    /// handler that template contexts start with.
    /// </summary>
    public class TemplateManager
    {
        class Entry
        {
            public TObject Template;
            public int Uses;
        }

        readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

        public static TemplateManager Default { get; } = new TemplateManager();

        public List<ITemplateConverter> Converters { get; } = new List<ITemplateConverter>();

        public ITemplateErrorHandler ErrorHandler { get; set; }

        /// <summary>
        /// The readers of template files that are not JSON text, by extension (".dae"): each gives
        /// the template of the file at the path.
        /// </summary>
        public Dictionary<string, Func<string, TObject>> Importers { get; } = new Dictionary<string, Func<string, TObject>>(StringComparer.OrdinalIgnoreCase);

        public IEnumerable<TObject> Templates
        {
            get
            {
                lock (entries)
                    return entries.Values.Select(e => e.Template).ToList();
            }
        }

        /// <summary>
        /// The template kept under the name, or the one named so, or else the file of that name,
        /// loaded; each call is one more use.
        /// </summary>
        public TObject GetTemplate(string name)
        {
            lock (entries)
            {
                Entry entry;
                if (entries.TryGetValue(Key(name), out entry) || (entry = entries.Values.FirstOrDefault(e => e.Template.Name == name)) != null)
                {
                    entry.Uses++;
                    return entry.Template;
                }
            }
            return Load(name, null);
        }

        /// <summary>
        /// Keeps the template under the name. A different template kept there before is replaced,
        /// and raises ReferenceChanged so that what was built from it can follow.
        /// </summary>
        public void SetTemplate(string name, TObject template)
        {
            TObject old = null;
            lock (entries)
            {
                Entry entry;
                if (!entries.TryGetValue(Key(name), out entry))
                    entries[Key(name)] = new Entry { Template = template, Uses = 1 };
                else if (entry.Template != template)
                {
                    old = entry.Template;
                    entry.Template = template;
                }
            }
            old?.RaiseReferenceChanged(template);
        }

        /// <summary>
        /// Ends one use of the template; the last use drops it.
        /// </summary>
        public void ReleaseTemplate(TObject template)
        {
            lock (entries)
            {
                var entry = entries.FirstOrDefault(e => e.Value.Template == template);
                if (entry.Value != null && --entry.Value.Uses <= 0)
                    entries.Remove(entry.Key);
            }
        }

        internal TObject Load(string path, IEnumerable<string> excludedLayers)
        {
            lock (entries)
            {
                Entry entry;
                if (entries.TryGetValue(Key(path), out entry))
                {
                    entry.Uses++;
                    return entry.Template;
                }
                var template = TemplateFormat.ReadFile(path, excludedLayers);
                if (template.GetLoadError() == TemplateExtensions.LoadError.None)
                    entries[Key(path)] = new Entry { Template = template, Uses = 1 };
                return template;
            }
        }

        static string Key(string path)
        {
            return path.Replace('\\', '/');
        }
    }
}
