using Newtonsoft.Json;

using System.Collections.Generic;

namespace Ixtarex.Engine
{
	/// <summary>
	/// String table created during localization extract.
	/// LocalizationFormatter caches string tables upon loading.
	/// </summary>
	public class StringTable
	{
		/// <summary>
		/// StringTableData is serialized in Resources.json as a root for string tables.
		/// TableId is the actual file name of string table (and its translations)
		/// </summary>
		public string TableId
		{
			// Identifies which table's file and translations this instance holds.
			get;
			set;
		}

		/// <summary>
		/// StringMap's values contain composite strings.
		/// 
		/// Key of the stringmap is the string id from the original string table.
		/// For example, in the scene's string table <id>a_string</id> is <string>composite string</string>,
		/// the corresponding translation of the same string id is <id>a_string</id> <string>localized composite string</string>
		/// </summary>
		public Dictionary<string, string> StringMap
		{
			// Never null on a new instance; keys are string ids shared across translations, values
			// are composite strings.
			get;
			set;
		} = new Dictionary<string, string>();
	}
}
