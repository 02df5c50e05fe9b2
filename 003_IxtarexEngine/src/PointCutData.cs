/*
 * Holds a location with a JSON object payload that is stored either as text or as a parsed
 * JObject, converting lazily between the two. PointCutTrigger pairs such a payload with a delay in
 * seconds.
 */
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine
{
	public class PointCutData
	{
		/// <summary>
		/// At most one of these two fields is the source of truth: each setter clears the other
		/// field when the value changes.
		/// </summary>
		private string		stringValue;
		private JObject		jsonValue;

		public string		Location { get; private set; }

		public string		ValueString
		{
			// When only jsonValue is set, the string is rebuilt on every read and is never cached.
			get { return stringValue ?? Json.ToCompactString(Value); }	// This may be executed multiple times if string is null
			private set
			{
				if(stringValue != value)
				{
					jsonValue = null;
					stringValue = value;
				}
			}
		}

		[SerializeIgnore]
		public JObject		Value
		{
			// Parses stringValue on first read and caches the result. Stays null when both fields
			// are null.
			get { return jsonValue ?? (jsonValue = stringValue != null ? Json.LoadObject(stringValue) : null); }
			private set
			{
				if(jsonValue != value)
				{
					stringValue = null;
					jsonValue = value;
				}
			}
		}

		public PointCutData() {}

		public PointCutData(string location, string jsonString)
		{
			Location = location;
			ValueString = jsonString;
		}

		/// <summary>
		/// The object is serialized to JSON text here and only parsed back into a JObject when
		/// Value is read.
		/// </summary>
		public PointCutData(string location, object value) : this(location, JsonConvert.SerializeObject(value)) {}
	}


	public class PointCutTrigger
	{
		// Uses multiple constructors. This is simpler than creating a consctructor taxonomy
		public uint			Delay { get; set; }		// In seconds
		public PointCutData	PointCut { get; private set; }

		public PointCutTrigger(PointCutData pointCut, uint delay = 1)
		{
			PointCut = pointCut;
			Delay = delay;
		}

		public PointCutTrigger() {}

		public PointCutTrigger(string location, string jsonData, uint delay = 1) : this(new PointCutData(location, jsonData), delay) {}

		public PointCutTrigger(string location, object data, uint delay = 1) : this(new PointCutData(location, data), delay) {}
	}
}
