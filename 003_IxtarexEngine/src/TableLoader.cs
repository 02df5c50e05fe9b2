/*
 * Builds typed in-memory tables from Database.Table rows by reflection. LoadTable creates a
 * TableBase subclass and fills it. FillDataWithTable stores the source table, clears old elements,
 * then turns each row into an object whose settable public members are matched to columns by
 * member name or by a ColumnName attribute. A cell starting with "&" loads a row from another
 * table, and List<> members are parsed from comma-separated text. With monitoring on, a table
 * refills itself each time its database raises TablesLoaded.
 */
using Ixtarex.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Ixtarex.Engine
{
/// <summary>
/// Marks a member with the column to read when no column matches the member's own name.
/// DefaultValue is converted and assigned when the cell is null or fails to convert.
/// </summary>
public class ColumnName : System.Attribute
{
	public string Name { get; private set; }

	public object DefaultValue { get; private set; }

	public ColumnName(string name)
	{
		this.Name = name;
	}
	public ColumnName(string name, object defaultValue) : this(name)
	{
		this.DefaultValue = defaultValue;
	}
}

public static class TableLoader
{
	public static T LoadTable<T>(this Database.Table table) where T : TableBase, new()
	{
		T result = new T();
		result.FillDataWithTable(table);
		return result;
	}

	/// <summary>
	/// Three word groups separated by "&amp;", "." and "=": for "&amp;x.items=42", group 2 is
	/// "items" (the table looked up) and group 3 is "42" (the id matched against the first column).
	/// </summary>
	static Regex rgx = new Regex(@"\&(\w+)\.(\w+)\=(\w+)");

	public abstract class TableBase
	{
		/// <summary>
		/// Order matters: assigning Table moves the TablesLoaded subscription first, and Clear then
		/// empties earlier elements so a refill does not add rows twice.
		/// </summary>
		public void FillDataWithTable(Database.Table table)
		{
			this.Table = table;
			this.Clear();
			this.FillDataWithTableImpl(table);
		}

		public abstract int GetElementTypeColumnIndex(Database.Table table);
		public abstract Type GetElementType(string typeName);
		public abstract void AddElement(object element);
		public abstract void Clear();

		/// <summary>
		/// When monitorLoading is false, the Table setter never subscribes, so the table is filled
		/// once and never refreshed by TablesLoaded.
		/// </summary>
		public TableBase(bool monitorLoading = true)
		{
			this.monitorLoading = monitorLoading;
		}

		/// <summary>
		/// With monitoring on, setting Table to null removes the handler from the old database's
		/// TablesLoaded event.
		/// </summary>
		internal void Release()
		{
			this.Table = null;
		}

		bool monitorLoading;

		private Database.Table table;
		Database.Table Table
		{
			get
			{
				return table;
			}
			set
			{
				// Only a different reference moves the subscription, so the refill from
				// Database_TablesLoaded, which assigns the same table, does not add a second
				// handler.
				if(table != value)
				{
					if (monitorLoading)
					{
						if (table != null)
							table.Database.TablesLoaded -= Database_TablesLoaded;

						if (value != null)
							value.Database.TablesLoaded += Database_TablesLoaded;
					}
					table = value;
				}
			}
		}


		void Database_TablesLoaded(object sender, EventArgs e)
		{
			this.FillDataWithTable(this.Table);
		}

		protected virtual void FillDataWithTableImpl(Database.Table table)
		{
			// -1 means there is no type column, and GetElementType then receives null.
			int typeColumn = this.GetElementTypeColumnIndex(table);

			// The column map is built once per element type per fill and reused for every row of
			// that type.
			Dictionary<Type, Dictionary<FieldOrPropertyInfo, int>>
				cachedReflection = new Dictionary<Type, Dictionary<FieldOrPropertyInfo, int>>();

			
			foreach (object[] row in table.Rows)
			{
				string typeString = typeColumn != -1 ? row[typeColumn].ToString() : null;
				var type = this.GetElementType(typeString);
				// A row whose type resolves to null is skipped and never reaches AddElement.
				if (type != null)
				{
					object e = LoadRow(table, cachedReflection, row, type);
					this.AddElement(e);
				}
			}
		}

		/// <summary>
		/// Runs only the first time a type is seen. Static members are included. A member whose
		/// name and ColumnName both miss every column gets no entry, so rows never touch it and it
		/// keeps the value its constructor gave it.
		/// </summary>
		static void PrepareReflection(Database.Table table, Dictionary<Type, Dictionary<FieldOrPropertyInfo, int>> reflection, Type type)
		{
			if (!reflection.ContainsKey(type))
			{
				var ta = new Dictionary<FieldOrPropertyInfo, int>();

				//get a dictionary <property, column> 
				foreach (var p in type.GetFieldsOrProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public).Where(x => x.Settable))
				{
					// 1. by property name
					var index = table.GetFieldIndex(p.Name);
					if (index == -1)
					{
						// 2. by column custom attribute
						var attr = p.GetCustomAttribute<ColumnName>();
						if (attr != null)
						{
							index = table.GetFieldIndex(attr.Name);
						}
					}
					if (index != -1)
						ta[p] = index;
				}
				reflection[type] = ta;
			}
		}

		private static void ApplyRowToElement(Database.Table table, object element, Dictionary<FieldOrPropertyInfo, int> reflection, object[] row)
		{
			// Each mapped member goes through the first branch that fits: "&" reference, List<>
			// parsing, Database.TryConvert, then the ColumnName default.
			foreach (var t in reflection)
			{
				object o = null;

				var val = row[t.Value];

				var sval = val as string;
				// A value "&prefix.table=id" refers to the row keyed id in the database's table;
				// the member gets that row loaded as its type, null when there is no such row.
				if (sval != null && sval.StartsWith("&"))
				{
					object v = null;

					var matches = TableLoader.rgx.Matches(sval);
					if (matches.Count > 0)
					{
						var match = matches[0];
						var prefixId = match.Groups[1].Value;
						var tableId = match.Groups[2].Value;
						var ind = match.Groups[3].Value;
						var refTable = table.Database.GetTable(tableId);
						// The referenced row is the first one whose first column, as invariant
						// text, equals the id. If the table or row is missing, the member is still
						// assigned, with null.
						var refRow = refTable?.Rows.FirstOrDefault(r => Convert.ToString(r[0], System.Globalization.CultureInfo.InvariantCulture) == ind);
						if (refRow != null)
							v = LoadRow(refTable, new Dictionary<Type, Dictionary<FieldOrPropertyInfo, int>>(), refRow, t.Key.FieldOrPropertyType);
					}
					t.Key.SetValue(element, v);
				}
				else 
				if (val != null && t.Key.FieldOrPropertyType.IsGenericType() && t.Key.FieldOrPropertyType.GetGenericTypeDefinition() == typeof(List<>))
				{
					var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(t.Key.FieldOrPropertyType.GenericTypeArguments[0]));
					var listItemType = t.Key.FieldOrPropertyType.GenericTypeArguments[0];
					// Each comma-separated piece becomes one item: for List<int>, "1,2,3" gives
					// [1, 2, 3]. Enums are parsed by name, primitives and strings go through
					// Convert.ChangeType, and pieces of any other item type are not added.
					foreach (var item in (sval ?? Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture)).Split(','))
					{
						if (listItemType.IsEnum())
						{
							list.Add(Enum.Parse(listItemType, item));
						}
						else if (listItemType.IsPrimitive() || listItemType == typeof(string))
						{
							list.Add(Convert.ChangeType(item, listItemType));
						}
					}
					t.Key.SetValue(element, list);
				}
				else
					if (val != null && Database.TryConvert(t.Key.FieldOrPropertyType, val, out o))
				{
					t.Key.SetValue(element, o);
				}
				else
				{
					// The cell was null or failed to convert. The ColumnName default is used only
					// if it also converts; otherwise the member is left as it was.
					var attr = t.Key.GetCustomAttribute<ColumnName>();
					if (attr != null && attr.DefaultValue != null)
					{
						if (Database.TryConvert(t.Key.FieldOrPropertyType, attr.DefaultValue, out o))
						{
							t.Key.SetValue(element, o);
						}
					}
				}
			}
		}

		private static object LoadRow(Database.Table table, Dictionary<Type, Dictionary<FieldOrPropertyInfo, int>> reflection, object[] row, Type type)
		{
			// The instance is created first, then the type's column map is built if needed, then
			// the row's cells are applied to it.
			object element = SuperActivator.CreateInstance(type);
			PrepareReflection(table, reflection, type);
			ApplyRowToElement(table, element, reflection[type], row);
			return element;
		}
	}

	public interface GenericElement<T>
	{
		T Id { get; }
	}

	/// <summary>
	/// Elements are keyed by their Id. AddElement uses Dictionary.Add, so two rows with the same Id
	/// throw instead of one replacing the other.
	/// </summary>
	public class GenericTable<K, V> : TableBase, IEnumerable<V> where V : class, GenericElement<K>
	{
		public Dictionary<K, V> Table { get; }

		/// <summary>
		/// A null comparer gives the key type's default equality.
		/// </summary>
		public GenericTable(IEqualityComparer<K> comparer = null) : base()
		{
			this.Table = new Dictionary<K, V>(comparer);
		}

		public override void AddElement(object element)
		{
			var e = element as V;
			this.Table.Add(e.Id, e);
		}

		public override Type GetElementType(string typeName)
		{
			return typeof(V);
		}

		public override int GetElementTypeColumnIndex(Database.Table table)
		{
			return -1;
		}

		public override void Clear()
		{
			this.Table.Clear();
		}

		#region IEnumerable implementation

		IEnumerator IEnumerable.GetEnumerator()
		{
			return Table.Values.GetEnumerator();
		}

		public IEnumerator<V> GetEnumerator()
		{
			return Table.Values.GetEnumerator();
		}

		#endregion

		public Dictionary<K, V>.KeyCollection Keys
		{
			get
			{
				return this.Table.Keys;
			}
		}

		public Dictionary<K, V>.ValueCollection Values
		{
			get
			{
				return this.Table.Values;
			}
		}

		public bool HasKey(K key)
		{
			return Table.ContainsKey(key);
		}

		public V this[K i]
		{
			get
			{
				// A missing key gives null instead of throwing. The setter adds or replaces an
				// entry.
				if (this.HasKey(i))
					return Table[i];
				return null;
			}
			set
			{
				Table[i] = value;
			}
		}
	}


	public class CaseInsensitiveTable<V> : GenericTable<string,V> where V : class, GenericElement<string>
	{
		/// <summary>
		/// Keys compare with the invariant culture, ignoring case, so "Sword" and "sword" are the
		/// same Id and would collide on Add.
		/// </summary>
		public CaseInsensitiveTable() : base(StringComparer.InvariantCultureIgnoreCase)
		{ }
	}


	/// <summary>
	/// Keeps rows in table order and allows duplicates, since elements are only appended.
	/// </summary>
	public class GenericListTable<T> : TableBase, IEnumerable<T> where T : class
	{
		#region abstract implementation

		public override void AddElement(object element)
		{
			var e = element as T;
			this.Table.Add(e);
		}

		public override Type GetElementType(string typeName)
		{
			return typeof(T);
		}

		public override int GetElementTypeColumnIndex(Database.Table table)
		{
			return -1;
		}

		public override void Clear()
		{
			this.Table.Clear();
		}

		#endregion

		#region ienumerable implementation

		IEnumerator IEnumerable.GetEnumerator()
		{
			return Table.GetEnumerator();
		}

		public IEnumerator<T> GetEnumerator()
		{
			return Table.GetEnumerator();
		}

		#endregion

		public T this[int i]
		{
			get
			{
				// An index at or past Count gives null instead of throwing. The setter still
				// requires an existing index.
				if (Table.Count > i)
					return Table[i];
				return null;
			}
			set
			{
				Table[i] = value;
			}
		}

		public List<T> Table { get; } = new List<T>();
	}
}
}
