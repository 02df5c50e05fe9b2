/*
 * Wraps one named leaderboard of a Session: each public call asks LeaderboardApi for a
 * FedRequestMessage built from the session, Name and SortString, sends it, and disposes it when
 * the call ends. Reads go through session.JsonRequest and turn the returned JSON object into
 * LeaderboardData, a list of LeaderboardEntry rows that keep each field as a string. Writes go
 * through session.Federation.SendRequest and return nothing. GetSettings is the only call that
 * stores server state on the instance, filling ContainerType and GroupSize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

namespace Ixtarex.OnlinePlatform
{
	public class Leaderboard
	{
		public enum LeaderboardSort { Ascending, Descending }
		public enum LeaderboardType { Simple, League, Tiered }
		public enum ReplaceWhen { Always, Higher, Lower }

		/// <summary>
		/// One row of a leaderboard response; the typed properties read keys out of Data and fall
		/// back to fixed defaults, so a missing rank reads as "-1" and a missing name as "NoName".
		/// </summary>
		public class LeaderboardEntry
		{
			public Dictionary<string, string> Data { get; set; }

			public string Name     => GetDataValue("display_name", "NoName");
			/// <summary>
			/// The stored string is cast to Credential; a missing key casts the empty string.
			/// </summary>
			public Credential Credential => (Credential) GetDataValue("credential", "");
			public string Index    => GetDataValue("index", "-1");
			public string Rank     => GetDataValue("rank", "-1");
			public string Score    => GetDataValue("score", "-1");
			public string FedId    => GetDataValue("_fed_id", "");

			public LeaderboardEntry() {}

			public LeaderboardEntry(Dictionary<string, string> data)
			{
				Data = data;
			}

			/// <summary>
			/// Each top-level property is flattened to its string form, so a nested object or array
			/// is kept as JSON text rather than parsed further.
			/// </summary>
			public LeaderboardEntry(JToken jsonObject)
			{
				Data = new Dictionary<string, string>();
				foreach (JProperty o in jsonObject)
				{
					Data[o.Name] = o.Value.ToString();
				}
			}

			/// <summary>
			/// Returns defaultValue both when Data is null and when the key is absent; the != true
			/// test covers null because the ?. yields null there.
			/// </summary>
			private string GetDataValue(string key, string defaultValue)
			{
				if (Data?.ContainsKey(key) != true)
				{
					return defaultValue;
				}

				return Data[key];
			}
		}

		public class LeaderboardData
		{
			public LeaderboardEntry myEntry;
			public int totalEntries;
			public List<LeaderboardEntry> entries = new List<LeaderboardEntry>();

			public LeaderboardData()
			{
			}

			/// <summary>
			/// Expects a "data" array of rows. totalEntries is the larger of the reported
			/// total_entries and the rows actually returned, so a reported 0 with 5 rows gives 5.
			/// myEntry stays null when "my_entry" is absent.
			/// </summary>
			internal LeaderboardData(JObject leaderboard)
			{
				JArray entries = leaderboard["data"] as JArray;
				this.entries.AddRange(entries.Select(cell => new LeaderboardEntry(cell)));

				this.totalEntries = Math.Max(leaderboard.Value<int>("total_entries"), entries.Count);
				JToken myEntry = leaderboard.Value<JToken>("my_entry");
				if (myEntry != null)
				{
					this.myEntry = new LeaderboardEntry(myEntry);
				}
			}
		}

		public int Score { get; private set; }
		public LeaderboardSort Sort { get; private set; }
		public string Name { get; private set; }
		public string DisplayName { get; private set; }

		/// <summary>
		/// Passed to every LeaderboardApi call: Descending maps to "desc", Ascending to "asc".
		/// </summary>
		public string SortString => Sort == LeaderboardSort.Descending ? "desc" : "asc";
		public LeaderboardType ContainerType { get; private set; }
		public int GroupSize { get; private set; }

		private Session session;

		public Leaderboard(Session session, string name, LeaderboardSort sort = LeaderboardSort.Descending)
		{
			this.Name = name;
			this.Sort = sort;
			this.session = session;
		}

		public async Task PostScore(int score, string displayName = null, CustomProperties customArgs = null, ReplaceWhen replaceWhen = ReplaceWhen.Always, CancellationToken ct = default(CancellationToken))
		{
			// A session banned from the leaderboard returns at once without sending anything, and
			// the caller sees a normal completion.
			if (session.BannedFroms.Any(x => x.From == "leaderboard"))
			{
				score = 0;
				return;
			}

			// Always sends no replace condition; Higher and Lower are sent as "higher" and
			// "lower".
			string replace = replaceWhen == ReplaceWhen.Always ? null : replaceWhen.ToString().ToLower();

			using (FedRequestMessage request = LeaderboardApi.GetPostRequest(session, Name, SortString, score, replace, displayName, customArgs))
			{
				await session.Federation.SendRequest(request, ct);
			}
		}

		public async Task<LeaderboardData> AroundMe(int offset = 0, int limit = 100, CancellationToken ct = default(CancellationToken))
		{
			using (FedRequestMessage request = LeaderboardApi.GetAroundMe(session, Name, SortString, offset, limit))
			{

				JsonResponse response = await session.JsonRequest(request, ct);
				return new LeaderboardData(response.Token as JObject);
			}
		}

		public async Task<LeaderboardData> AroundMeLocal(int offset = 0, int limit = 100, int distance = -1, CancellationToken ct = default(CancellationToken))
		{
			using (FedRequestMessage request = LeaderboardApi.GetLocationEntries(session, Name, SortString, offset, limit, true, distance))
			{

				JsonResponse response = await session.JsonRequest(request, ct);
				return new LeaderboardData(response.Token as JObject);
			}
		}

		/// <summary>
		/// Reuses the around-me query with offset 0 and limit 1 and takes its first row. Returns
		/// null when the response is not an object with a "data" array, and an empty entry whose
		/// properties read as defaults when that array is empty.
		/// </summary>
		public async Task<LeaderboardEntry> SelfEntry(CancellationToken ct)
		{
			using (FedRequestMessage request = LeaderboardApi.GetAroundMe(session, Name, SortString, 0, 1))
			{
				JsonResponse response = await session.JsonRequest(request, ct);

				JObject jsonObject = response.Token as JObject;
				if (jsonObject?["data"] is JArray data)
				{
					if (data.Count > 0)
					{
						return new LeaderboardEntry(data[0]);
					}

					return new LeaderboardEntry();
				}

				return null;
			}
		}

		public async Task DeleteScore(CancellationToken ct)
		{
			using (FedRequestMessage request = LeaderboardApi.GetDeleteEntryRequest(session, Name, SortString))
			{
				await session.Federation.SendRequest(request, ct);
			}
		}

		public async Task<LeaderboardData> Top(int offset = 0, int limit = 100, CancellationToken ct = default(CancellationToken))
		{
			using (FedRequestMessage request = LeaderboardApi.GetTopEntries(session, Name, SortString, offset, limit))
			{
				JsonResponse response = await session.JsonRequest(request, ct);
				return new LeaderboardData(response.Token as JObject);
			}
		}

		public async Task<LeaderboardData> TopLocal(int offset = 0, int limit = 100, int distance = -1, CancellationToken ct = default(CancellationToken))
		{
			using (FedRequestMessage request = LeaderboardApi.GetLocationEntries(session, Name, SortString, offset, limit, false, distance))
			{
				JsonResponse response = await session.JsonRequest(request, ct);
				return new LeaderboardData(response.Token as JObject);
			}
		}

		/// <summary>
		/// Queries with the fixed "friend" filter; a failed request is logged and rethrown.
		/// </summary>
		public async Task<LeaderboardData> Friends(CancellationToken ct, int offset = 0, int limit = 100)
		{
			try
			{
				using (FedRequestMessage request = LeaderboardApi.GetFriends(session, Name, SortString, offset, limit, "friend"))
				{
					JsonResponse response = await session.JsonRequest(request, ct);
					return new LeaderboardData(response.Token as JObject);
				}
			}
			catch (OnlineRequestFailedException ex)
			{
				Log.Error(ex.Message);
				throw ex;
			}
		}

		/// <summary>
		/// A failure answered with 400 Bad Request is swallowed; any other status, or a failure
		/// with no response, is rethrown.
		/// </summary>
		public async Task CreateLeague(int groupSize = 100, int expiration = 2592000, CancellationToken ct = default(CancellationToken))
		{
			using (FedRequestMessage request = LeaderboardApi.GetCreateLeagueRequest(session, Name, SortString, groupSize, expiration))
			{
				try
				{
					await session.Federation.SendRequest(request, ct);
				}
				catch (OnlineRequestFailedException ex)
				{
					if (ex.Response?.StatusCode != HttpStatusCode.BadRequest)
					{
						throw;
					}
				}
			}
		}

		/// <summary>
		/// ContainerType changes only when "container_type" is present; a value matching no
		/// LeaderboardType name, ignoring case, leaves TryParse's default and so sets Simple.
		/// </summary>
		public async Task GetSettings(CancellationToken ct)
		{
			using (FedRequestMessage request = LeaderboardApi.GetSettingsRequest(session, Name, SortString))
			{
				JsonResponse response = await session.JsonRequest(request, ct);
				if (response.Token is JObject jsonObject)
				{
					string leaderboardTypeString = jsonObject.Value<string>("container_type");
					if (leaderboardTypeString != null)
					{
						LeaderboardType type;
						Enum.TryParse(leaderboardTypeString, true, out type);
						ContainerType = type;
                    }
					GroupSize     = jsonObject.Value<int>("group_size");
				}
			}
		}
	}
}
