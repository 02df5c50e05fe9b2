/*
 * Reads and writes JSON files addressed by relative path. LoadJsonFromFile returns null when
 * GlfStream reports no such file, and otherwise parses the text read through AssetStream with
 * Json.Load. The GetValueFromJsonFile overloads load a file and walk a key path one level per key.
 * SetValueInJsonFile loads the file, replaces one top-level key and rewrites the whole file
 * through the indented writer. FourCC packs a four-character code into an int.
 */
using Ixtarex.Templates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    public class FileUtils
    {
        public static JToken LoadJsonFromFile(string relativePath)
        {
	    // Handling returned result outside
	    if (!GlfStream.Exists(relativePath))
		return null;

	    return Json.Load(AssetStream.ReadAllText(relativePath, false));
        }

        public static void WriteJsonInFile(string relativePath, JToken obj)
        {
	    string absPath = GameApplication.GetAbsolutePath(relativePath);

            JsonTextWriter writer = CreateJsonWriter(relativePath);
            obj.WriteTo(writer);
            writer.Close();
        }

        public static JToken GetValueFromJsonFile(string jsonFilePath, string key)
        {
            return GetValueFromJsonFile(jsonFilePath, new string[] { key });
        }

        public static T GetValueFromJsonFile<T>(string jsonFilePath, string key)
        {
            return GetValueFromJsonFile<T>(jsonFilePath, new string[] { key });
        }

        public static JToken GetValueFromJsonFile(string jsonFilePath, IEnumerable<string> keys)
        {
            JToken jsonFormatDic = LoadJsonFromFile(jsonFilePath);
            // Each key indexes one level deeper: keys {"a", "b"} return root["a"]["b"].
            foreach (string key in keys)
            {
                jsonFormatDic = jsonFormatDic[key];
            }
            return jsonFormatDic;
        }

        /// <summary>
        ///   Get value of json key from given file
        /// </summary>
        public static T GetValueFromJsonFile<T>(string jsonFilePath, IEnumerable<string> keys)
        {
            JToken jsonFormatDic = LoadJsonFromFile(jsonFilePath);
            // A missing file yields default(T), for example 0 for int or null for string.
            if (jsonFormatDic == null)
            {
                return default(T); 
            }
            foreach (string key in keys)
            {
                jsonFormatDic = jsonFormatDic[key];
            }
            // The token reached by the last key is taken as a JValue and converted to T, so the
            // path is expected to end at a primitive value.
            return jsonFormatDic.Value<JValue>().ToObject<T>();
        }

        public static void SetValueInJsonFile(string jsonFilePath, string key, JToken newValue)
        {
	    JToken jsonFormatDic = LoadJsonFromFile(jsonFilePath);
            // Only a top-level key is replaced, and the whole document is then written back over
            // the file.
            jsonFormatDic[key] = newValue;
            WriteJsonInFile(jsonFilePath, jsonFormatDic);
        }

        private static JsonTextWriter CreateJsonWriter(string relativePath)
        {
	    // Output uses four-space indentation and double quotes, written through
	    // AssetStream.OpenWrite.
	    return new JsonTextWriter(new StreamWriter(AssetStream.OpenWrite(relativePath, false))) { Formatting = Formatting.Indented, Indentation = 4, QuoteChar = '\"', IndentChar = ' ' };
        }

	/// <summary>
	/// Combine 4 char into 32bits integer.
	/// </summary>
	public static int FourCC(string code)
	{
	    // The code must be exactly four characters, or an InvalidOperationException is thrown.
	    if (code.Length != 4)
		throw new System.InvalidOperationException("Invalid code length. Must be 4.");

	    char[] chars = code.ToCharArray();
	    // The first character lands in the lowest byte: "ABCD" gives 0x44434241. A char above 0xFF
	    // spills into the next byte, and a fourth char of 0x80 or more makes the result negative.
	    return ((int)chars[3] << 24) |
		   ((int)chars[2] << 16) |
		   ((int)chars[1] << 8) |
		   (int)chars[0];
	}
    }
}
