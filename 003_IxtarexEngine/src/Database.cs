using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Tables of rows read from a JSON data file: { "table": [ { "column": value, ... }, ... ] }.
	/// A row's first column is its key. The Changer's overrides replace cells as the tables are
	/// read; a new Changer reads them again and raises TablesLoaded, so loaded tables refill.
	/// </summary>
	public class Database
	{
		/// <summary>
		/// One table: its column names and its rows, one cell per column (null where a row has none).
		/// </summary>
		public class Table
		{
			internal Table(Database database, string name)
			{
				Database = database;
				Name = name;
			}

			/// <summary>
			/// Read again in place, so the tables loaded from this one refill from the new rows.
			/// </summary>
			internal void Fill(JArray rows, CRMDatabaseChanger changer)
			{
				Columns = rows.OfType<JObject>().SelectMany(r => r.Properties().Select(p => p.Name)).Distinct().ToArray();
				Rows = rows.OfType<JObject>().Select(r => Columns.Select(c => Cell(r, c, changer)).ToArray()).ToList();
			}

			object Cell(JObject row, string column, CRMDatabaseChanger changer)
			{
				var key = row[Columns[0]]?.ToString();
				var value = changer != null && key != null && changer.TryGetValue(Name, key, column, out var changed) ? changed : row[column];
				return (value as JValue)?.Value;
			}

			public Database Database { get; private set; }

			public string Name { get; private set; }

			public string[] Columns { get; private set; }

			public List<object[]> Rows { get; private set; }

			/// <summary>
			/// The column's index, -1 when the table has no such column.
			/// </summary>
			public int GetFieldIndex(string name)
			{
				return Array.IndexOf(Columns, name);
			}
		}

		Dictionary<string, Table> tables;
		readonly Dictionary<(string, Type), TableLoader.TableBase> loaded = new Dictionary<(string, Type), TableLoader.TableBase>();
		CRMDatabaseChanger changer;

		/// <summary>
		/// The data file, relative to the data folder.
		/// </summary>
		public string File { get; set; }

		public CRMDatabaseChanger Changer
		{
			get { return changer; }
			set
			{
				changer = value;
				if(tables != null)
				{
					Load();
					TablesLoaded?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public event EventHandler TablesLoaded;

		void Load()
		{
			var json = JObject.Parse(AssetStream.ReadAllText(File));
			tables = tables ?? new Dictionary<string, Table>();
			foreach(var property in json.Properties().Where(p => p.Value is JArray))
			{
				if(!tables.TryGetValue(property.Name, out var table))
					tables[property.Name] = table = new Table(this, property.Name);
				table.Fill((JArray)property.Value, changer);
			}
		}

		public Table GetTable(string name)
		{
			lock(loaded)
			{
				if(tables == null)
					Load();
				tables.TryGetValue(name, out var table);
				return table;
			}
		}

		/// <summary>
		/// The table loaded into T, once per table and type; it refills when the tables are read
		/// again. Null when the file has no such table.
		/// </summary>
		public T GetTable<T>(string name) where T : TableLoader.TableBase, new()
		{
			var table = GetTable(name);
			if(table == null)
				return null;
			lock(loaded)
			{
				if(!loaded.TryGetValue((name, typeof(T)), out var result))
					loaded[(name, typeof(T))] = result = table.LoadTable<T>();
				return (T)result;
			}
		}

		/// <summary>
		/// A cell as the member's type: enums from their name or number, numbers, booleans and
		/// strings as the invariant culture writes them. False when it does not convert.
		/// </summary>
		public static bool TryConvert(Type type, object value, out object result)
		{
			result = null;
			type = Nullable.GetUnderlyingType(type) ?? type;
			try
			{
				if(value == null || type.IsInstanceOfType(value))
					result = value;
				else if(type.IsEnum)
					result = value is string name ? Enum.Parse(type, name, true) : Enum.ToObject(type, value);
				else
					result = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
				return true;
			}
			catch(Exception e) when(e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
			{
				return false;
			}
		}
	}
}
