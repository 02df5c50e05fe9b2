/*
 * Holds a room member as a JObject whose fixed keys back the Credential, FedId, Name and ClientId
 * properties, with the same free-form key access and deep-copy export as Room. Also declares
 * RoomInfo, a plain value holding a room id and lobby address.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtarex.OnlinePlatform
{
	public class RoomUser
	{
		/// <summary>
		/// Stored as the credential's string form and cast back from that string when read.
		/// </summary>
		[Browsable(true)]
		public Credential Credential { get { return (Credential) (json["credential"] != null ? json["credential"].ToObject<String>() : null); }	set { json["credential"] = value.ToString(); } }

		/// <summary>
		/// Only the username is stored; reading rebuilds a credential of type fed_id, or returns
		/// the default credential when the key is missing.
		/// </summary>
		[Browsable(true)]
		public Credential FedId      { get { return json["fed_id"] != null ? new Credential(CredentialType.fed_id, json["fed_id"].ToObject<String>()) : default(Credential); }	set { json["fed_id"] = value.Username; } }

		[Browsable(true)]
		public string Name       { get { return json["name"] != null ? json["name"].ToObject<String>() : null; }	set { json["name"] = value; } }

		[Browsable(false)]
		public string ClientId   { get { return json["client_id"] != null ? json["client_id"].ToObject<String>() : null; }	set { json["client_id"] = value; } }

		[Browsable(false)]
		public bool IsValid => Credential.IsValid && FedId.IsValid;

		private JObject json;

		/// <summary>
		/// Named fields are set before customArgs, so a custom entry with the same key, such as
		/// "name", replaces the value passed as a parameter.
		/// </summary>
		public RoomUser(Credential credential = new Credential(), Credential fedId = new Credential(), string name = null, string clientId = null, string messageType = null, Dictionary<string, object> customArgs = null)
		{
			json = new JObject();
			Credential = credential;
			FedId      = fedId;
			ClientId   = clientId;
			Name       = name;

			if (customArgs != null)
			{
				Update(customArgs);
			}
		}

		/// <summary>
		/// Keeps a reference to the given object, so a RoomUser made from a room's member JSON
		/// edits that room; a non-object token starts an empty user.
		/// </summary>
		public RoomUser(JToken userObj)
		{
			json = userObj as JObject;
			if(json == null)
			{
				json = new JObject();
			}
		}

		public object this[string key]
		{
			get { return GetAttribute<object>(key); }
			set { SetAttribute(key, value); }
		}

		public void Update(Dictionary<string, object> roomInfo)
		{
			foreach(KeyValuePair<string, object> item in roomInfo)
			{
				SetAttribute(item.Key, item.Value);
			}
		}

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

	public struct RoomInfo
	{
		public RoomInfo(string id, string lobbyHost, int lobbyPort)
		{
			this.Id        = id;
			this.LobbyHost = lobbyHost;
			this.LobbyPort = lobbyPort;
		}

		[Browsable(true)]
		public string Id { get; set; }
		[Browsable(true)]
		public string LobbyHost { get; set; }
		[Browsable(true)]
		public int LobbyPort { get; set; }
	}

}
