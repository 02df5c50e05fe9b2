/*
 * Writes settings export values to a JSON file, nesting each value under its chain of keys. Export
 * builds one JObject by feeding every value to ReplaceOrAddValue in list order, then hands the
 * finished object to the file writer.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine
{
    public class JsonExporterComponent : ExporterSettingsComponent
    {
        public override void ExportSettingsFile(FileId fileId)
        {
            ExportSettingsFile(FileType.Json, fileId);
        }

        protected override void Export(string filePath, List<SettingsExportValue> values)
        {
            var json = new JObject();

            foreach (var value in values)
            {
                // Values are applied in list order, so a later value with the same key path
                // replaces an earlier one.
                ReplaceOrAddValue(json, value.Keys, value.PropertyValue);
            }

            FileUtils.WriteJsonInFile(filePath, json);
        }

        /// <summary>
        /// Walks all keys but the last, creating missing objects on the way, then sets the last
        /// key. For example, keys ["a","b","c"] with value 5 give {"a":{"b":{"c":5}}}.
        /// </summary>
        private void ReplaceOrAddValue(JObject obj, IEnumerable<string> keys, object value)
        {
            // A null value is set as a null token rather than serialized.
            var newToken = value == null ? null : JToken.FromObject(value);

            JToken o = obj;

            var keysList = keys.ToList();
            // Ignore last key through dumb "for"
            for (int i = 0, lenght = keysList.Count - 1; i < lenght; ++i)
            {
                string key = keysList[i];
                if (o[key] == null)
                {
                    o[key] = new JObject();
                }
                o = o[key];
            }

            // Edit last key
            o[keysList.Last()] = newToken;
        }
    }
}
