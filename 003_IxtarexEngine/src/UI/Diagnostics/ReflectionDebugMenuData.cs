/*
 * Builds the debug menu's item list by reflection and stores the items' values in a JSON cache
 * file. The constructor walks every type of the application assemblies and turns static members
 * marked with DebugAttribute into menu items through AddItem. It then calls Load, so stored values
 * are applied as soon as the singleton exists. Load and Save both go through allItems and key each
 * value by the item's UID under a top-level "values" object, so an item whose UID changes loses
 * its stored value.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Ixtarex.Util;
using TalrolinStream_private;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine.UI.Diagnostics
{
    public class ReflectionDebugMenuData : DebugMenuData
    {
        const string filename = "debugValues.json";

        /// <summary>
        /// Created by the static initializer, so the assembly scan and the first Load run the first
        /// time the class is touched.
        /// </summary>
        public static ReflectionDebugMenuData Instance { get; private set; } = new ReflectionDebugMenuData();
        public bool IsLoaded { get; private set; }

        public ReflectionDebugMenuData()
        {
            var assemblies = MoreReflection.GetApplicationAssemblies();
            foreach (var asm in assemblies)
            {
                // Only static members are scanned below; instance methods and properties never
                // become menu items.
                foreach (var t in asm.GetTypes())
                {
                    // Look for methods with "[Debug]" attribute
                    foreach (var m in t.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
                    {
                        // Only the first DebugAttribute found is used, and its Category decides
                        // where the item is listed.
                        var attribs = m.GetCustomAttributes(typeof(DebugAttribute), true);
                        if (attribs.Length > 0)
                        {
                            DebugAttribute attrib = attribs[0] as DebugAttribute;
                            // Methods also marked with DebugMethodChangedDataAttribute get
                            // OnDataChanged as a callback; all other methods get a plain action
                            // item.
                            if (m.GetCustomAttributes<DebugMethodChangedDataAttribute>().FirstOrDefault() != null)
                            {
                                AddItem(new ActionMenuItem(attrib.Category, m, OnDataChanged));
                        }
                    else
                    {
                                AddItem(new ActionMenuItem(attrib.Category, m));
                            }
                        }
                    }

                    // Look for static properties with "[Debug]" attribute
                    foreach (var p in t.GetProperties(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
                    {
                        var attribs = p.GetCustomAttributes(typeof(DebugAttribute), true);
                        if (attribs.Length > 0)
                        {
                            DebugAttribute attrib = attribs[0] as DebugAttribute;
                            // Property kinds are tried in this order: bool becomes a switch, an
                            // enum a toggle, and a property with DebugRangeAttribute a slider. Any
                            // other static property is skipped even when it carries the attribute,
                            // and a bool property that also has a range still becomes a switch.
                            if (p.PropertyType == typeof(bool))
                            {
                                AddItem(new SwitchMenuItem(attrib.Category, p));
                            }
                            else if (MoreReflection.IsEnum(p.PropertyType))
                            {
                                // GetEnumNames and GetEnumValues list members in the same order,
                                // so names[i] is the label of values[i]; the toggle relies on this
                                // pairing.
                                string[] names = p.PropertyType.GetEnumNames();
                                object[] values = new object[names.Length];
                                for (int i = 0; i < values.Length; ++i)
                                    values[i] = p.PropertyType.GetEnumValues().GetValue(i);

                                AddItem(new ToggleMenuItem(attrib.Category, p, names, values));
                            }
                            else if (p.GetCustomAttributes<DebugRangeAttribute>().FirstOrDefault() != null)
                            {
                                var rangeAttrib = p.GetCustomAttributes<DebugRangeAttribute>().FirstOrDefault();
                                // Interval comes from the attribute and sets the step the slider
                                // value snaps to.
                                AddItem(new SliderMenuItem(attrib.Category, p, rangeAttrib.MinValue, rangeAttrib.MaxValue, rangeAttrib.Interval));
                            }
                        }
                    }
                }
            }

            Load();
        }

        public void Load(bool forceLoad = false)
        {
            // Once a read has succeeded, further calls do nothing unless forceLoad is set. If the
            // file could not be opened, IsLoaded stays false and the next call tries again.
            if (!IsLoaded || forceLoad)
            {
                using (CacheStream stream = new CacheStream(filename, OpenMode.Read))
                {
                    if (stream.IsOpen)
                    {
                        JObject json = JObject.Load(new JsonTextReader(new StreamReader(stream)));
                        if (json == null)
                            return;

                        // Expected layout is { "values": { "<UID>": value, ... } }, the same shape
                        // Save writes.
                        JObject items = (JObject)json.SelectToken("values");

                        foreach (MenuItem item in allItems)
                        {
                            // Items with no entry in the file keep their current property value.
                            JValue jsonValue = items.Value<JValue>(item.UID);
                            if (jsonValue != null)
                            {
                                try
                                {
                                    item.Load(jsonValue.Value);
                                }
                                catch (System.Exception)
                                {
                                    // It's expected that data can change for the specific debug menu;
                                    // so, we can assume that an exception means that the data is invalid.
                                    // If that's the case, simply ignore it.
                                }
                            }
                        }

                        // Reached only after the file was opened and parsed, so a missing file
                        // leaves the flag false.
                        IsLoaded = true;
                    }
                }
            }
        }

        public void Save()
        {
            using (CacheStream stream = new CacheStream(filename, OpenMode.Write))
            {
                if (stream.IsOpen)
                {
                    // Indented output with four spaces and double quotes keeps the file easy to
                    // edit by hand.
                    JsonTextWriter writer = new JsonTextWriter(new StreamWriter(stream));
                    writer.Indentation = 4;
                    writer.IndentChar = ' ';
                    writer.Formatting = Formatting.Indented;
                    writer.QuoteChar = '\"';

                    JObject json = new JObject();

                    JObject values = new JObject();
                    JProperty valObject = new JProperty("values", values);

                    foreach (MenuItem item in allItems)
                    {
                        var value = item.Save();
                        // Items whose Save returns null are left out of the file, and on the next
                        // Load they keep whatever value they already have.
                        if (value != null)
                        {
                            values.Add(new JProperty(item.UID, new JValue(value)));
                        }
                    }
                    json.Add(valObject);

                    // Close flushes the writer chain, so the buffered JSON reaches the stream
                    // before the using block disposes it.
                    json.WriteTo(writer);
                    writer.Close();
                }
            }
        }
    }
}
