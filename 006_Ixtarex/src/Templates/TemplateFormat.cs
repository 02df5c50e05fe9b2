/*
 * Turns template file text into a tree of template nodes and back. Read parses the text to a
 * JObject, has FromJson build the tree recursively, then merges into it each layer named in
 * "$layers" that is not excluded, reading each through ReadFile. ReadFile gives a missing file to
 * the default manager's error handler and a file with a registered extension to its importer, and
 * otherwise falls back to Read. ToJson undoes FromJson, and a "$base" is looked up through the
 * default manager while the file is being read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Templates
{
    /// <summary>
    /// The JSON text of .tx, .level and .layer files. An object is a JSON object whose "$type"
    /// names its type and "$base" the template file it derives from; an array is a JSON array; a
    /// reference is {"$ref": "path"}. A file's "$layers" lists the layers kept beside it, each in
    /// "Name.Layer.layer".
    /// </summary>
    internal static class TemplateFormat
    {
        /// <summary>
        /// FromJson reads these four keys as metadata and never turns them into children; any other
        /// property of an object becomes a child node.
        /// </summary>
        const string TypeKey = "$type", BaseKey = "$base", RefKey = "$ref", LayersKey = "$layers";

        public static TObject Read(TextReader text, string sourceName, IEnumerable<string> excludedLayers)
        {
            JToken token;
            try
            {
                // DateParseHandling.None keeps date-like strings as plain strings, so they read
                // back as the same text rather than as DateTime values.
                token = JToken.ReadFrom(new JsonTextReader(text) { DateParseHandling = DateParseHandling.None });
            }
            catch (JsonException e)
            {
                throw new TemplateException("Invalid template file " + sourceName + ": " + e.Message, e);
            }
            var json = token as JObject;
            if (json == null)
                throw new TemplateException("Invalid template file " + sourceName + ": not an object");

            // The root is named after the file, without folder or extension: "maps/Town.tx" gives
            // "Town", and a null sourceName gives an empty name.
            var template = (TObject)FromJson(json, Path.GetFileNameWithoutExtension(sourceName ?? ""));
            template.SourceName = sourceName;
            var layers = json[LayersKey] as JArray;
            // Layer files are found beside the source file, so text read without a sourceName
            // ignores its "$layers".
            if (layers != null && sourceName != null)
            {
                var excluded = excludedLayers ?? Enumerable.Empty<string>();
                foreach (var layer in layers.Select(l => (string)l).Where(l => !excluded.Contains(l)))
                {
                    // For example, "maps/Town.tx" with layer "Night" gives
                    // "maps/Town.Night.layer".
                    var layerPath = Path.Combine(Path.GetDirectoryName(sourceName), Path.GetFileNameWithoutExtension(sourceName) + "." + layer + ".layer");
                    // A layer is read with no exclusions, and its own "$layers" would be looked up
                    // beside the layer file, as "Town.Night.X.layer".
                    template.MergeWith(ReadFile(layerPath, null));
                }
            }
            return template;
        }

        public static TObject ReadFile(string path, IEnumerable<string> excludedLayers)
        {
            if (!File.Exists(path))
            {
                var handler = TemplateManager.Default.ErrorHandler;
                // With no error handler, a missing file throws; with one, the handler's template
                // takes the file's place.
                if (handler == null)
                    throw new TemplateException("Template file not found: " + path);
                return handler.OnTemplateFileNotFound(path);
            }
            Func<string, TObject> import;
            // The extension lookup ignores case, so ".DAE" finds the ".dae" importer. An imported
            // file is never parsed as JSON here, and its layers are never merged.
            if (TemplateManager.Default.Importers.TryGetValue(Path.GetExtension(path), out import))
                return import(path);
            using (var reader = File.OpenText(path))
                return Read(reader, path, excludedLayers);
        }

        static TNode FromJson(JToken token, TName name)
        {
            TNode node;
            var json = token as JObject;
            var array = token as JArray;
            // Only an object with "$ref" as its one property is a reference; {"$ref": "a", "x": 1}
            // is read as an ordinary object with a child named "$ref".
            if (json != null && json.Count == 1 && json[RefKey] != null)
                node = new TValue((string)json[RefKey]) { IsReference = true };
            else if (json != null)
            {
                var tobject = new TObject();
                foreach (var property in json.Properties())
                {
                    if (property.Name == TypeKey)
                        tobject.DeclaredType = (string)property.Value;
                    else if (property.Name == BaseKey)
                        tobject.DeclaredBase = TemplateManager.Default.GetTemplate((string)property.Value);
                    else if (property.Name != LayersKey)
                        tobject.Add(FromJson(property.Value, property.Name), true);
                }
                node = tobject;
            }
            else if (array != null)
            {
                var tarray = new TArray();
                foreach (var item in array)
                    tarray.Add(FromJson(item, default(TName)), true);
                node = tarray;
            }
            else
                node = new TValue(((JValue)token).Value);
            node.Name = name;
            return node;
        }

        public static JToken ToJson(TNode node)
        {
            var tobject = node as TObject;
            if (tobject != null)
            {
                var json = new JObject();
                if (tobject.DeclaredType != null)
                    json[TypeKey] = tobject.DeclaredType;
                var declaredBase = tobject.DeclaredBase;
                // A base is written only when it is a root template loaded from a file, and it is
                // written as its SourceName path; any other base is dropped.
                if (declaredBase != null && declaredBase.IsRoot && declaredBase.SourceName != null)
                    json[BaseKey] = declaredBase.SourceName;
                foreach (var child in tobject.Nodes())
                    json[child.Name.Name] = ToJson(child);
                return json;
            }
            if (node is TArray)
                return new JArray(node.Nodes().Select(ToJson));
            var value = (TValue)node;
            if (value.IsReference)
                return new JObject { [RefKey] = (string)value.Value };
            // An enum is written as its number, so a value of 3 reads back as the long 3 and not
            // as the enum.
            if (value.Value is Enum)
                return new JValue(Convert.ToInt64(value.Value));
            // Null, strings and primitives become plain JSON values. Any other object goes through
            // Json.NET's default serialization.
            return value.Value == null || value.Value is string || value.Value.GetType().IsPrimitive ? new JValue(value.Value) : JToken.FromObject(value.Value);
        }
    }
}
