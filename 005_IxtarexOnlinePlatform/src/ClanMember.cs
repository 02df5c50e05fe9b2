/*
 * Models one clan member read from JSON and orders members by rank. Most fields map straight to
 * JSON properties, while Score and Rank are kept in the CustomProperties bag under "_score" and
 * "_rank". MergeClanMember refreshes an existing instance from a newer copy, and
 * SortMembersByClanRank parses each member's Rank against an enum type chosen by the caller.
 */
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Ixtarex.OnlinePlatform
{
	public class ClanMember : ICustomProperties
	{
		[JsonProperty(PropertyName = "credential")]
		public Credential Credential { get; private set; }

		public Credential FedId { get; private set; }
		[JsonProperty(PropertyName = "fed_id")]
		string fedID
		{
			get { return (string)FedId; }
			// A value that already starts with "fed_id" is kept as is, and anything else gets the
			// "fed_id:" prefix, so "abc" becomes "fed_id:abc" and null becomes "fed_id:".
			set { FedId = (Credential)(value?.StartsWith("fed_id") == true ? value : $"fed_id:{value}"); }
		}

		[JsonProperty(PropertyName = "name")]
		public string Name { get; private set; }

		[JsonProperty(PropertyName = "seconds_since_last_status_change", NullValueHandling = NullValueHandling.Ignore)]
		public int SecondsSinceLastStatusChange { get; private set; } = -1;

		[JsonProperty(PropertyName = "status_line")]
		public string	StatusLine { get; private set; }

		[JsonProperty(PropertyName = "game")]
		public string GameProductId { get; private set; }

		[JsonProperty(PropertyName = "avatar")]
		public string AvatarUrl { get; private set; }

		[JsonProperty(PropertyName = "online")]
		public bool		Online { get; private set; }

		public int		Score
		{
			get { return CustomProperties.Get("_score", 0); }
			set { CustomProperties.AddOrReplace("_score", value); }
		}
		public string	Rank
		{
			get { return CustomProperties.Get("_rank", ""); }
			set { CustomProperties.AddOrReplace("_rank", value); }
		}
		public CustomProperties CustomProperties { get; internal set; }

		internal ClanMember()
		{
			CustomProperties = new CustomProperties();
		}

		public void MergeClanMember(ClanMember other)
		{
			Credential 							= other.Credential;
			FedId								= other.FedId;
			Name		 						= other.Name;
			SecondsSinceLastStatusChange 		= other.SecondsSinceLastStatusChange;
			StatusLine							= other.StatusLine;
			GameProductId						= other.GameProductId;
			AvatarUrl							= other.AvatarUrl;
			Online								= other.Online;

			// Custom properties are added or overwritten but never removed, so keys held only by
			// this instance survive the merge.
			foreach(var member in other.CustomProperties)
			{ CustomProperties.AddOrReplace(member.Key, member.Value); }
		}
	}


	public class SortMembersByClanRank : IComparer<ClanMember>
	{
		System.Type	clanRankType;
		int			DefaultValue;

		/// <summary>
		/// Members with no set rank are considered the lowest rank.
		/// </summary>
		/// <param name="clanRankType">Should be an Enum similar to:
		/// 
		/// public enum ClanRank {Leader, ViceLeader, Elder, Member}
		/// 
		/// </param>
		public SortMembersByClanRank(Type clanRankType)
		{
			if (clanRankType == null || !clanRankType.IsEnum)
			{ throw new ArgumentException($"clanRankType:{clanRankType?.Name} is not an Enum"); }

			this.clanRankType = clanRankType;
			List<int> integerValues = System.Enum.GetValues(clanRankType).Cast<int>().ToList();
			// The largest integer value of the enum is the fallback rank. For Leader=0 through
			// Member=3 it is 3, so unranked members sort together with Member.
			this.DefaultValue = integerValues[integerValues.IndexOf(integerValues.Max())];
		}

		public int Compare(ClanMember x, ClanMember y)
		{
			string	stringA = (string.IsNullOrEmpty(x.Rank) ? null : x.Rank) ?? DefaultValue.ToString();
			string	stringB = (string.IsNullOrEmpty(y.Rank) ? null : y.Rank) ?? DefaultValue.ToString();

			// Enum.Parse accepts a member name or its number as text, and throws for a rank string
			// that matches neither.
			Enum	valueA	= (Enum)Enum.Parse(clanRankType, stringA);
			Enum	valueB	= (Enum)Enum.Parse(clanRankType, stringB);

			int result = valueA.CompareTo(valueB);
			// Equal ranks fall back to name order, so a sort puts lower enum values first and
			// orders names within each rank.
			result = (result == 0) ? x.Name.CompareTo(y.Name) : result;

			return result;
		}
	}
}
