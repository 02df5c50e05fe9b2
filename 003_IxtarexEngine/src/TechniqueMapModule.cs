/*
 * Loads named technique maps from XML and writes them back. File and stream input is read into
 * text and passed to FromString, which checks the root name and version. FromString then walks the
 * elements recursively through LoadElement, which carries the enclosing map id, renderer and group
 * down to each rule. Each rule becomes a TechniqueMapRule in the map of that id, and the map is
 * created on the first rule. Merge and MergeWith combine modules by map id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    public class TechniqueMapModule
    {
        public Dictionary<string, TechniqueMap> Maps { get; private set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public TechniqueMapModule()
        {
            Maps = new Dictionary<string, TechniqueMap>();
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="module">Maps to copy from</param>
        public TechniqueMapModule(TechniqueMapModule module)
        {
            // A new TechniqueMap is built for each entry, so the copy and the source do not share
            // rule lists.
            Maps = module.Maps.ToDictionary(p => p.Key, p => new TechniqueMap(p.Value));
        }

        /// <summary>
        /// Constructs a TechniqueMapModule from a file.
        /// </summary>
        /// <param name="fileName">File to load from.</param>
        /// <returns>The TechniqueMapModule created from the given file.</returns>
        public static TechniqueMapModule FromFile(string fileName)
        {
            return FromString(AssetStream.ReadAllText(fileName, false));
        }

        /// <summary>
        /// Constructs a TechniqueMapModule from a stream.
        /// </summary>
        /// <param name="stream">Stream to load from.</param>
        /// <returns>The TechniqueMapModule created from the given stream.</returns>
        public static TechniqueMapModule FromStream(Stream stream)
        {
            string text;

            // Disposing the reader also closes the caller's stream.
            using (var reader = new StreamReader(stream))
            {
                text = reader.ReadToEnd();
            }

            return FromString(text);
        }

        /// <summary>
        /// Constructs a TechniqueMapModule from the given text.
        /// </summary>
        /// <param name="text">Text to parse.</param>
        /// <returns>The TechniqueMapModule constructed from the given text.</returns>
        public static TechniqueMapModule FromString(string text)
        {
            // SetLineInfo lets LoadElement cast elements to IXmlLineInfo and report line numbers
            // in its errors.
            XDocument doc = XDocument.Parse(text, LoadOptions.SetLineInfo);

            if (doc.Root.Name != "GLITCHTECHNIQUEMAPS")
                throw new GraphicsException("Invalid Technique map format");

            // A missing version attribute becomes "0", which the check below rejects.
            var version = doc.Root.Attribute("version")?.Value ?? "0";

            if (version != "0.0.1" && version != "0.0.2")
                throw new NotSupportedException(string.Format("Technique map version {0} not supported.", version));

            TechniqueMapModule module = new TechniqueMapModule();

            // Parsing starts with no map, renderer or group. The root passes LoadElement's last
            // check because it has the expected name and no parent.
            LoadElement(doc.Root, module, null, null, null);

            return module;
        }

        /// <summary>
        /// The context is passed by value, so a map, group or renderer set here applies only to
        /// this element's descendants, and later siblings keep the outer context. For example, a
        /// group inside a group throws, but two sibling groups are both accepted.
        /// </summary>
        private static void LoadElement(XElement element, TechniqueMapModule module, string currentMap, string currentRenderer, string currentGroup)
        {
            int lineNumber = ((System.Xml.IXmlLineInfo)element).LineNumber;

            string name = element.Name.LocalName;

            if (name == "map")
            {
                if (currentMap != null)
                    throw new GraphicsException(string.Format("Invalid technique map file. Already inside a map at line '{0}'", lineNumber));

                // A map without an id leaves currentMap null, so its rules throw "No map defined".
                currentMap = element.Attribute("id")?.Value;
            }
            else if (name == "group")
            {
                if (currentGroup != null)
                    throw new GraphicsException(string.Format("Invalid technique map file. Already inside a group at line '{0}'", lineNumber));

                // A group without a ref becomes "*", the same as writing ref="*".
                currentGroup = element.Attribute("ref")?.Value ?? "*";
            }
            else if (name == "renderer")
            {
                if (currentRenderer != null)
                    throw new GraphicsException(string.Format("Invalid technique map file. Already inside a renderer at line '{0}'", lineNumber));

                currentRenderer = element.Attribute("ref")?.Value ?? "*";
            }
            else if (name == "rule")
            {
                // Only the map is required. With no enclosing renderer, Renderer stays null, and
                // with no group, Group becomes -1.
                if (currentMap == null)
                    throw new GraphicsException(string.Format("Invalid technique map file. No map defined for rule at line '{0}'", lineNumber));

                string sourceTech = element.Attribute("from")?.Value ?? "*";
                string targetTech = element.Attribute("to")?.Value ?? "*";

                if (!module.Maps.ContainsKey(currentMap))
                {
                    module.Maps.Add(currentMap, new TechniqueMap());
                }

                var map = module.Maps[currentMap];
                // A missing, empty or "*" group gives -1. Any other value is parsed as an
                // invariant integer, so ref="3" gives 3, and a non-numeric ref makes int.Parse
                // throw.
                int group = string.IsNullOrEmpty(currentGroup) || currentGroup == "*" ? -1 : int.Parse(currentGroup, CultureInfo.InvariantCulture);

                // Duplicate rules are kept at this point; only merging removes them.
                map.Rules.Add(new TechniqueMapRule()
                {
                    Renderer = currentRenderer,
                    Group = group,
                    SourceTechnique = sourceTech,
                    TargetTechnique = targetTech,
                });
            }
            else if (name == "default_group")
            {
                throw new NotSupportedException(string.Format("'default_group' not supported at line '{0}'", lineNumber));
            }
            else if (name != "GLITCHTECHNIQUEMAPS" || element.Parent != null)
            {
                throw new GraphicsException(string.Format("Invalid element name '{0}' at line '{1}'", element.Name.LocalName, lineNumber));
            }

            // Children of every accepted element are visited, including children of a rule, with
            // the context as updated for this element.
            foreach (XElement child in element.Elements())
            {
                LoadElement(child, module, currentMap, currentRenderer, currentGroup);
            }
        }

        public override string ToString()
        {
            var root = new XDocument();
            
            // Each rule is written inside its own group and renderer, always under version
            // "0.0.1". A -1 group is written as "*", which reparses to -1. A null Renderer is
            // written as "*", which reparses as "*" rather than null.
            root.Add(
                new XElement("GLITCHTECHNIQUEMAPS",
                    new XAttribute("version", "0.0.1"),
                    from m in Maps
                    select
                        new XElement("map",
                            new XAttribute("id", m.Key),
                            from r in m.Value.Rules
                            select
                                new XElement("group",
                                    new XAttribute("ref", r.Group == -1 ? "*" : r.Group.ToString()),
                                    new XElement("renderer",
                                        new XAttribute("ref", r.Renderer ?? "*"),
                                        new XElement("rule",
                                            new XAttribute("from", r.SourceTechnique ?? "*"),
                                            new XAttribute("to", r.TargetTechnique)
                                            )
                                        )
                                    )
                            )
                    )
                );
            
            return root.ToString();
        }

        /// <summary>
        /// Merges two TechniqueMapModules into a new one.
        /// </summary>
        /// <param name="module1">First module</param>
        /// <param name="module2">Second module</param>
        /// <returns></returns>
        public static TechniqueMapModule Merge(TechniqueMapModule module1, TechniqueMapModule module2)
        {
            // Starting from a copy of the first module leaves both inputs unchanged.
            TechniqueMapModule module = new TechniqueMapModule(module1);
            module.MergeWith(module2);
            return module;
        }

        /// <summary>
        /// Merges 2nd module into the first one.
        /// </summary>
        /// <param name="module">Module to merge with</param>
        public void MergeWith(TechniqueMapModule module)
        {
            // Maps with the same id have their rule lists united: duplicate rules are dropped by
            // TechniqueMapRule equality, and this map's rules come first. Maps with new ids are
            // copied so that later edits do not reach the source module.
            foreach (var map in module.Maps)
            {
                if (Maps.ContainsKey(map.Key))
                {
                    Maps[map.Key].MergeWith(map.Value);
                }
                else
                {
                    Maps.Add(map.Key, new TechniqueMap(map.Value));
                }
            }
        }
    }
}
