/*
 * Holds a room as a live JObject and exposes its fields as properties that read and write fixed
 * JSON keys, returning null, 0 or false when a key is missing. Members and Owner wrap the stored
 * JSON in RoomUser objects, while the indexer, Update, SetAttribute and GetAttribute reach any
 * key. ToJObject hands out a deep copy, so changes to the room must go through its setters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtarex.OnlinePlatform
{
	public class Room
	{
		private JObject json;

		[Browsable(true)]
		public string   LobbyHost            { get { return json["lobby_host"          ] != null ? json["lobby_host"    ].ToObject<String>() : null;  } protected set { json["lobby_host"        ] = value; } }

		[Browsable(true)]
		public int      LobbyPort            { get { return json["lobby_tcp_port"      ] != null ? json["lobby_tcp_port"].ToObject<int>()    : 0;     } protected set { json["lobby_tcp_port"    ] = value; } }

		[Browsable(true)]
		public string   ControllerHost       { get { return json["controller_host"     ] != null ? json["controller_host"].ToObject<String>() : null;  } protected set { json["controller_host"   ] = value; } }

		[Browsable(true)]
		public int      ControllerPort       { get { return json["controller_tcp_port" ] != null ? json["controller_tcp_port"].ToObject<int>() : 0;     } protected set { json["controller_tcp_port"] = value; } }

		/// <summary>
		/// Reads "id" and falls back to "room_id" when "id" is absent; the setter only writes "id".
		/// </summary>
		[Browsable(true)]
		public string   Id                   { get { return json["id"]?.ToObject<String>() ?? json["room_id"]?.ToObject<String>(); }	protected set { json["id"] = value; } }

		[Browsable(true)]
		public string   Name                 { get { return json["name"]                ?.ToObject<String>(); }	protected set { json["name"]                  = value; } }

		/// <summary>
		/// Builds a fresh list on each read, so adding to it changes nothing, but each RoomUser
		/// keeps a reference to its member object inside json, so setting fields on one edits the
		/// room.
		/// </summary>
		[Browsable(true)]
		public List<RoomUser> Members        { get { return ((json["members"] as JArray ?? new JArray()).Select(x => new RoomUser(x))).ToList();              } }

		/// <summary>
		/// Reading wraps the stored owner object itself. Setting null is ignored; otherwise one
		/// copy is stored as owner and another is appended to members, so setting the owner twice
		/// lists both users.
		/// </summary>
		[Browsable(true)]
		public RoomUser Owner                { get { return json["owner"] == null ? null : new RoomUser(json["owner"]); } protected set { if (value != null) { json["owner"] = value.ToJObject(); AddMember(value); } } }

		[Browsable(false)]
		public bool     IsValid              => !String.IsNullOrEmpty(Id);

		[Browsable(true)]
		public bool     GameStarted          { get { return json["game_started"]   ?.ToObject<bool>() ?? false; } protected set { json["game_started"]  = value; } }

		[Browsable(false)]
		public bool     Full                 { get { return json["full"]           ?.ToObject<bool>() ?? false; } protected set { json["full"]          = value; } }

		[Browsable(true)]
		public int      Capacity             { get { return json["capacity"]       ?.ToObject<int >() ?? 0;     } protected set { json["capacity"]      = value; } }

		[Browsable(false)]
		public string   LaunchDate           { get { return json["launch_date"]    ?.ToObject<String>()        ; } protected set { json["launch_date"]   = value; } }

		[Browsable(false)]
		public string   Created              { get { return json["created"]        ?.ToObject<String>()        ; } protected set { json["created"]       = value; } }

		[Browsable(true)]
		public string   ServerType           { get { return json["server_type"]    ?.ToObject<String>()        ; } protected set { json["server_type"]   = value; } }

		[Browsable(false)]
		public int?     Pid                  { get { return json["pid"]            ?.ToObject<int?>()          ; } protected set { json["pid"]           = value; } }

		[Browsable(true)]
		public int      AvailableSlots       { get { return json["available_slots"]?.ToObject<int >()  ?? 0;    } protected set { json["available_slots"] = value; } }

		/// <summary>
		/// Reading an absent key fails because GetAttribute has no token to convert; check
		/// HasAttribute first.
		/// </summary>
		public object this[string key]
		{
			get { return GetAttribute<object>(key); }
			set { SetAttribute(key, value); }
		}

		public Room()
		{
			DefaultInit();
		}

		/// <summary>
		/// A single string argument selects this overload over the defaulted one below, because C#
		/// prefers the candidate that needs no default values filled in.
		/// </summary>
		public Room(string roomObj)
			: this(roomObj.LoadObject())
		{

		}

		/// <summary>
		/// Starts from an empty members array; Owner is assigned last and, when not null, also
		/// becomes the first member.
		/// </summary>
		public Room(string host = "", int port = -1, string id = "", string name = "", RoomUser owner = null)
		{
			DefaultInit();

			this.ControllerHost = host;
			this.Id             = id;
			this.ControllerPort = port;
			this.Name           = name;
			this.Owner          = owner;
		}

		/// <summary>
		/// Keeps the caller's object rather than copying it, so later changes on either side are
		/// shared; only a null input gets the default empty room.
		/// </summary>
		public Room(JObject roomObj)
		{
			json = roomObj as JObject;
			if (json == null)
			{
				DefaultInit();
			}
		}

		/// <summary>
		/// Any token that is not an object, such as an array or a plain value, yields the default
		/// empty room.
		/// </summary>
		public Room(JToken roomObj)
		{
			json = roomObj as JObject;
			if (json == null)
			{
				DefaultInit();
			}
		}

		protected void DefaultInit()
		{
			json            = new JObject();
			json["members"] = new JArray();
		}

		/// <summary>
		/// Needs json to hold a "members" array: DefaultInit creates one, but a room built from a
		/// JObject keeps whatever that object has.
		/// </summary>
		public void AddMember(RoomUser user)
		{
			(json["members"] as JArray).Add(user.ToJObject());
		}

		public void Update(Dictionary<string,object> roomInfo)
		{
			foreach(KeyValuePair<string, object> item in roomInfo)
			{
				SetAttribute(item.Key, item.Value);
			}
		}

		/// <summary>
		/// A null value is stored as an explicit JSON null, so HasAttribute still reports the key;
		/// a value JToken.FromObject cannot convert is logged and the key keeps its old value.
		/// </summary>
		public void SetAttribute(string key, object value)
		{
			try
			{
				if (value != null)
				{
					json[key] = JToken.FromObject(value);
				}
				else
				{
					json[key] = JValue.CreateNull();
				}
			}
			catch (Exception e)
			{
				Log.Error($"Cannot parse field {key} with value {value}", null, null, e);
			}
		}

		public bool HasAttribute(string key)
		{
			return json[key] != null;
		}

		public T GetAttribute<T>(string key)
		{
			return json[key].ToObject<T>();
		}

		public JObject ToJObject()
		{
			return json.DeepClone() as JObject;
		}

		public override string ToString()
		{
			return json.ToCompactString();
		}
	}
}
