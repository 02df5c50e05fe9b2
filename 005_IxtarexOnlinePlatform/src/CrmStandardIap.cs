/*
 * Turns CRM configuration JSON into typed objects for the online in-app store, the news feed, the
 * offline store and point-cut rules. Store items build their bundle lines and billing methods from
 * nested arrays, and those objects compute bonus amounts and write them back into the JObject they
 * were given. Offline items look up prices per currency across their billing methods. Point-cut
 * conditions are parsed from "name op value" strings and evaluated against a JSON object at run
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Ixtarex.Util;

namespace Ixtarex.OnlinePlatform
{
	#region IapStore V2 structures
	/// <summary>
	/// Filled from the store's optional "promotion" node. The end time is parsed from an ISO 8601
	/// "end_date".
	/// </summary>
	public class IapPromoData
	{
		public DateTime EndTime { get; private set; }
		public string Description { get; private set; }

		public IapPromoData(DateTime endTime, string description)
		{
			EndTime = endTime;
			Description = description;
		}
	}

	/// <summary>
	/// Keeps the raw category token as is.
	/// </summary>
	public class IapCategory
	{
		public JToken Json { get; protected set; }

		// We don't care about anything in here.
		public IapCategory(JToken token)
		{ Json = token; }
	}
	/// <summary>
	/// One line of a store bundle: what item it grants, how many, and how that compares to the
	/// quantity it replaces.
	/// </summary>
	public class IapBundleItem
	{
		public JObject	Json { get; protected set; }

		public string Item { get; private set; }
		public int Quantity { get; private set; }
		public int? ReplacedQuantity { get; private set; }

		public int BonusQuantity { get; private set; }
		public float BonusQuantityPercentage { get; private set; }

		public IapBundleItem(JObject obj)
		{ Json = obj; Parse(); }

		void Parse()
		{
			Item				= (string)Json["item"] ?? "";
			Quantity			= (int)Json["quantity"];
			ReplacedQuantity	= (int?)Json["replaced_quantity"];
			
			// The bonus is computed only when "replaced_quantity" is present. For example,
			// quantity 120 replacing 100 gives a bonus of 20 and a percentage of 0.2. Without it,
			// both bonus values stay 0.
			if(ReplacedQuantity.HasValue)
			{
				BonusQuantity = Quantity - ReplacedQuantity.Value;
				double	bonusQuantityPercentage = (double)BonusQuantity / (double)ReplacedQuantity.Value;
				BonusQuantityPercentage = (float)bonusQuantityPercentage;
			}

			// These write into the JObject that was passed in, and only when the key is missing,
			// so values sent by the server are kept.
			if(Json["bonus_quantity"] == null)
			{ Json.Add("bonus_quantity", BonusQuantity); }

			if(Json["bonus_quantity_percentage"] == null)
			{ Json.Add("bonus_quantity_percentage", BonusQuantityPercentage); }
		}
	}
	public class IapBillingMethod
	{
		public JObject Json { get; protected set; }

		public string Name { get; private set; }
		public string Type { get; private set; }
		public string ContentId { get; private set; }
		public string ReplacedContentId { get; private set; }
		public float Price { get; private set; }
		public float? ReplacedPrice { get; private set; }
		public string DisplayPrice { get; private set; }
		public string ReplacedDisplayPrice { get; private set; }
		public string Currency { get; private set; }
		public string CurrencySymbol { get; private set; }
		public float Multiplier { get; private set; }

		public float BonusPrice { get; private set; }
		public float BonusPricePercentage { get; private set; }

		public IapBillingMethod(JObject obj)
		{ Json = obj; Parse(); }

		/// <summary>
		/// "price" is read without a fallback. "multiplier" defaults to 1.0 and the text fields
		/// default to empty strings.
		/// </summary>
		void Parse()
		{
			Name					= (string)Json["name"] ?? "";
			Type					= (string)Json["type"] ?? "";
			ContentId				= (string)Json["content_id"] ?? "";
			ReplacedContentId		= (string)Json["replaced_content_id"] ?? "";
			Price					= (float)Json["price"];
			ReplacedPrice			= (float?)Json["replaced_price"];
			DisplayPrice			= (string)Json["display_price"] ?? "";
			ReplacedDisplayPrice	= (string)Json["replaced_display_price"] ?? "";
			Currency				= (string)Json["currency"] ?? "";
			CurrencySymbol			= (string)Json["currency_symbol"] ?? "";
			Multiplier				= (float?)Json["multiplier"] ?? 1.0f;

			// The bonus is the price minus the replaced price. For example, price 8 replacing 10
			// gives -2 and a percentage of -0.2, so a price cut shows as a negative bonus.
			if(ReplacedPrice.HasValue)
			{
				BonusPrice			= Price - ReplacedPrice.Value;
				double bonusPricePercentage = (double)BonusPrice / ReplacedPrice.Value;
				BonusPricePercentage = (float)bonusPricePercentage;
			}

			if(Json["bonus_price"] == null)
			{ Json.Add("bonus_price", BonusPrice); }

			if(Json["bonus_price_percentage"] == null)
			{ Json.Add("bonus_price_percentage", BonusPricePercentage); }
		}
	}
	/// <summary>
	/// A store entry together with its categories, bundle lines and billing methods, all parsed
	/// once in the constructor.
	/// </summary>
	public class IapStoreItem
	{
		public JObject Json { get; protected set; }

		public string Id { get; protected set; }
		public string EntryId { get; protected set; }
		public string Name { get; protected set; }
		public string Description { get; protected set; }
		public int? CID { get; protected set; }
		public int? SKU { get; protected set; }
		public string Tier { get; protected set; }
		public bool Hidden { get; protected set; }
		public string Icon { get; protected set; }
		public int Quantity { get; protected set; }
		public string ItemType { get; protected set; }
		public List<IapCategory> Categories { get; protected set; } = new List<IapCategory>();
		public List<IapBundleItem> BundleItems { get; protected set; } = new List<IapBundleItem>();
		public List<IapBillingMethod> BillingMethods { get; protected set; } = new List<IapBillingMethod>();

		public IapStoreItem(JObject obj)
		{ Json = obj; Parse(); }

		void Parse()
		{
			// The defaults are added to the JObject itself before the reads below, so Quantity
			// becomes 1 and ItemType becomes "bundleable" when the JSON omits them, and later
			// readers of Json see them too.
			if(Json["quantity"] == null)
			{ Json.Add("quantity", 1); }

			if(Json["item"] == null)
			{ Json.Add("item", "bundleable"); }

			Id				= (string)Json["_id"] ?? "";
			EntryId			= (string)Json["entry_id"] ?? "";
			Name			= (string)Json["name"] ?? "";
			Description		= (string)Json["description"] ?? "";
			CID				= (int?)Json["cid"];
			SKU				= (int?)Json["sku"];
			Tier			= (string)Json["tier"] ?? "";
			// "hidden" is cast without a fallback, unlike the string fields.
			Hidden			= (bool)Json["hidden"];
			Icon			= (string)Json["icon"] ?? "";
			Quantity		= (int)Json["quantity"];
			ItemType		= (string)Json["item"] ?? "";

			// The `as` casts make a missing or non-array field leave its list empty.
			JArray categories	= Json["category"] as JArray;
			JArray bundle	= Json["bundle"] as JArray;
			JArray billingMethods	= Json["billing_methods"] as JArray;

			if(categories != null)
			{
				foreach(var token in categories)
				{ Categories.Add(new IapCategory(token)); }
			}
			if(bundle != null)
			{
				foreach(var token in bundle)
				{ BundleItems.Add(new IapBundleItem(token as JObject)); }
			}
			if(billingMethods != null)
			{
				foreach(var token in billingMethods)
				{
					BillingMethods.Add(new IapBillingMethod(token as JObject));
				}
			}
		}
	}

	/// <summary>
	/// Builds the store from the "prices" array and the optional "promotion" node. PromoData stays
	/// null when there is no promotion.
	/// </summary>
	public class IapStoreData
	{
		protected List<IapStoreItem> mItems = new List<IapStoreItem>();
		public System.Collections.Generic.IReadOnlyList<IapStoreItem> Items { get { return mItems; } }

		public IapPromoData PromoData { get; private set; }

		public IapStoreData(JToken iapStoreConfiguration)
		{
			JArray Prices	= iapStoreConfiguration["prices"] as JArray;
			JToken Promo	= iapStoreConfiguration["promotion"];

			if(Prices != null)
			{
				foreach(var item in Prices)
				{ mItems.Add(new IapStoreItem((JObject)item)); }
			}
			if(Promo != null)
			{
				DateTime	endTime		= DateTimeUtil.FromISO8601(Promo.SafeGetString("end_date"));
				string		description	= Promo.SafeGetString("description");
				PromoData				= new IapPromoData(endTime, description);
			}
		}
		
		/// <summary>
		/// Linear scan for the first item whose Name matches exactly. When nothing matches, item is
		/// left untouched and the method returns false.
		/// </summary>
		public bool Find(ref IapStoreItem item, string name)
		{
			foreach(IapStoreItem i in mItems)
			{
				if (i.Name == name)
				{
					item = i;
					return true;
				}
			}
			return false;
		}
	}
	#endregion



	#region NewsFeed V2 structures
	/// <summary>
	/// Plain data filled by NewsFeedData. The setters are internal.
	/// </summary>
	public class NewsFeedItem
	{
		public string Body { get; internal set; }
		public string RedirectLink { get; internal set; }
		public string YouTubeLink { get; internal set; }
		public string AssetName { get; internal set; }
		public string Title { get; internal set; }
		public string Id { get; internal set; }
		public DateTime CreationDate { get; internal set; }
	}

	public class NewsFeedData
	{
		public List<NewsFeedItem> Items { get; private set; } = new List<NewsFeedItem>();

		public NewsFeedData(JToken newsFeedConfiguration)
		{
			// The configuration is expected to be a JSON array of feed entries.
			FromJson(newsFeedConfiguration as JArray);
		}

		private void FromJson(JArray feeds)
		{
			// Body and title are trimmed. The timestamp is read in millisecond format through
			// SafeGetDateTime.
			Items.AddRange(feeds.Select(feed => new NewsFeedItem()
			{
				AssetName	= feed.SafeGetString("asset"),
				Body		= feed.SafeGetString("body").Trim(),
				RedirectLink= feed.SafeGetString("redirect"),
				Title		= feed.SafeGetString("title").Trim(),
				YouTubeLink = feed.SafeGetString("youtube"),
				Id			= feed.SafeGetString("news_id"),
				CreationDate= feed.SafeGetDateTime("timestamp", JTokenExtentions.DateTimeFormat.Millisecond)
			}));
		}
	}

	#endregion

	#region Offline structures
	public class OfflinePromoData
	{
		public DateTime EndTime { get; private set; }
		public string Description { get; private set; }

		public OfflinePromoData(DateTime endTime, string description)
		{
			EndTime			= endTime;
			Description		= description;
		}
	}

	/// <summary>
	/// One currency and amount pair of an offline billing method.
	/// </summary>
	public class OfflineStoreItemPrice
	{

		public string Currency { get; private set; }
		public double Price { get; private set; }

		public OfflineStoreItemPrice(JObject jsonPrice)
		{
			Currency = jsonPrice.SafeGetString("currency");
			Price = jsonPrice.SafeGet<double>("price");
		}
	}

	public class OfflineStoreBillingMethod
	{
		public string Name { get; private set; }
		public string Type { get; private set; }
		private List<OfflineStoreItemPrice> itemPrices = new List<OfflineStoreItemPrice>();
		public System.Collections.Generic.IReadOnlyList<OfflineStoreItemPrice> ItemPrices { get { return itemPrices; } }

		private List<OfflineStoreItemPrice> replacedPrices = new List<OfflineStoreItemPrice>();
		public System.Collections.Generic.IReadOnlyList<OfflineStoreItemPrice> ReplacedPrices { get { return replacedPrices; } }

		public OfflineStoreBillingMethod(JObject jsonBillingMethod)
		{
			Name = jsonBillingMethod.SafeGetString("name");
			Type = jsonBillingMethod.SafeGetString("type");

			// Both "price" and "replaced_price" are iterated without a null check, and each of
			// their entries must be a JSON object.
			foreach(JObject jsonPrice in jsonBillingMethod["price"])
			{
				itemPrices.Add(new OfflineStoreItemPrice(jsonPrice));
			}

			foreach(JObject jsonReplacedPrice in jsonBillingMethod["replaced_price"])
			{
				replacedPrices.Add(new OfflineStoreItemPrice(jsonReplacedPrice));
			}
		}
	}

	public class OfflineStoreItem
	{
		public string Name { get; private set; }
		public int Quantity { get; private set; }
		public int? ReplacedQuantity { get; private set; }
		/// <summary>
		/// True exactly when the JSON carried "replaced_quantity".
		/// </summary>
		public bool HasPromo
		{
			get
			{
				return ReplacedQuantity.HasValue;
			}
		}

		/// <summary>
		/// Billing methods are scanned in order and the first price in the requested currency wins.
		/// For example, with methods A (EUR only) and B (USD, EUR), "EUR" returns A's price. Null
		/// means no method lists that currency.
		/// </summary>
		public double? GetPrice(string currency)
		{
			foreach(OfflineStoreBillingMethod billingMethod in billingMethods)
			{
				OfflineStoreItemPrice itemPrice = billingMethod.ItemPrices.FirstOrDefault(x => x.Currency == currency);
				if (itemPrice != null)
				{
					return itemPrice.Price;
				}
			}
			return null;
		}

		/// <summary>
		/// Same search as GetPrice, but over the replaced prices.
		/// </summary>
		public double? GetReplacedPrice(string currency)
		{
			foreach(OfflineStoreBillingMethod billingMethod in billingMethods)
			{
				OfflineStoreItemPrice itemPrice = billingMethod.ReplacedPrices.FirstOrDefault(x => x.Currency == currency);
				if (itemPrice != null)
				{
					return itemPrice.Price;
				}
			}
			return null;
		}

		private List<string> categories;
		public System.Collections.Generic.IReadOnlyList<string> Categories { get { return categories; } }

		private List<OfflineStoreBillingMethod> billingMethods;
		public System.Collections.Generic.IReadOnlyList<OfflineStoreBillingMethod> BillingMethods { get { return billingMethods; } }

		public OfflineStoreItem(JObject jsonOfflineItem)
		{
			categories = new List<string>();
			billingMethods = new List<OfflineStoreBillingMethod>();

			Name = jsonOfflineItem.SafeGetString("item");
			Quantity = jsonOfflineItem.SafeGetInt("quantity");
			categories.Clear();
			billingMethods.Clear();

			ReplacedQuantity = jsonOfflineItem.SafeGet<int?>("replaced_quantity");

			// Categories stay an empty list when the JSON has no "category" array.
			string[] array = jsonOfflineItem.SafeGetArray<string>("category");
			if (array != null)
			{
				categories = array.ToList();
			}

			// "billing_methods" is iterated without a null check, so each offline item is expected
			// to carry it.
			foreach(JObject jsonBillingMethod in jsonOfflineItem["billing_methods"])
			{
				billingMethods.Add(new OfflineStoreBillingMethod(jsonBillingMethod));
			}
		}
	}

	/// <summary>
	/// Builds the offline store from its "prices" array, which is required, and an optional
	/// "promotion" node.
	/// </summary>
	public class OfflineStoreData
	{
		private List<OfflineStoreItem> items;
		public System.Collections.Generic.IReadOnlyList<OfflineStoreItem> Items { get { return items; } }

		public OfflinePromoData	PromoData { get; private set; }

		public OfflineStoreData(JToken OfflineStoreConfiguration)
		{
			items = new List<OfflineStoreItem>();

			foreach(JObject jsonItem in OfflineStoreConfiguration["prices"])
			{
				items.Add(new OfflineStoreItem(jsonItem));
			}

			JToken jsonPromo = OfflineStoreConfiguration["promotion"];
			if (jsonPromo != null)
			{
				DateTime endTime = DateTimeUtil.FromISO8601(jsonPromo.SafeGetString("end_date"));
				string description = jsonPromo.SafeGetString("description");
				PromoData = new OfflinePromoData(endTime, description);
			}
		}

		/// <summary>
		/// Returns the first item whose Name matches and leaves item untouched when nothing
		/// matches.
		/// </summary>
		public bool Find(ref OfflineStoreItem item, string name)
		{
			foreach(OfflineStoreItem i in items)
			{
				if (i.Name == name)
				{
					item = i;
					return true;
				}
			}
			return false;
		}
	}
	#endregion

	#region PointCuts structures
	/// <summary>
	/// A maximum count per time window. "interval" is given in seconds, and both values are 0 for
	/// the parameterless form.
	/// </summary>
	public class PointCutLimit
	{
		public int Max { get; private set; }
		public TimeSpan Interval { get; private set; }

		public PointCutLimit()
		{
			Clear();
		}

		public PointCutLimit(JObject jsonLimit)
		{
			Clear();

			Interval = TimeSpan.FromSeconds(jsonLimit.SafeGetInt("interval"));
			Max = jsonLimit.SafeGetInt("max");
		}

		private void Clear()
		{
			Max = 0;
			Interval = TimeSpan.Zero;
		}
	}

	public class PointCutCondition
	{
		public string LValueName { get; private set; }
		public string Op { get; private set; }
		public string RValueStr { get; private set; }

		public PointCutCondition()
		{
			Clear();
		}

		/// <summary>
		/// The condition text is split on single spaces, so "level &gt;= 5" gives "level", "&gt;="
		/// and "5". Fewer than three parts throws, and parts after the third are ignored.
		/// </summary>
		public PointCutCondition(JToken jsonCondition)
		{
			Clear();

			string conditionStr = jsonCondition.ToString();
			string[] conditionParts = conditionStr.Split(' ');
			if (conditionParts.Length < 3)
			{
				throw new Exception(string.Format("[PointCutCondition] : The condition string {0} does not contain 2 spaces and thus cannot be decomposed into 3 parts", conditionStr));
			}
			LValueName = conditionParts[0];
			Op = conditionParts[1];
			RValueStr = conditionParts[2];
		}

		// locationValue = the json value to be tested against the condition
		public bool Evaluate(JObject locationValue)
		{
			// The left value comes from locationValue by name, and the right text is converted to
			// the left value's runtime type. For example, an int 7 against "5" with ">=" compares
			// 7 to 5 and returns true. A missing left value gives false.
			IComparable LValue = locationValue.SafeGetComparable(LValueName);
			if (LValue == null || RValueStr == null)
			{
				return false;
			}
			object RValue = Convert.ChangeType(RValueStr, LValue.GetType());
			if (RValue == null || RValue.GetType() != LValue.GetType())
			{
				return false;
			}

			// now do the comparison	
			int comparisonResult = LValue.CompareTo(RValue);
			// An operator outside the six listed here always evaluates to false.
			switch (Op)
			{
				case "==":
					if (comparisonResult == 0)
						return true;
					break;
				case "!=":
					if (comparisonResult != 0)
						return true;
					break;
				case ">":
					if (comparisonResult > 0)
						return true;
					break;
				case ">=":
					if (comparisonResult >= 0)
						return true;
					break;
				case "<":
					if (comparisonResult < 0)
						return true;
					break;
				case "<=":
					if (comparisonResult <= 0)
						return true;
					break;
				default:
					// Since a bunch of JSON files are ill-formed with regards to the way the operators should be represented, return false now
					return false;
			}

			// if we get here, the condition has just been evaluated to false
			return false;
		}

		private void Clear()
		{
			LValueName = "";
			Op = "";
			RValueStr = "";
		}
	}

	/// <summary>
	/// A named point-cut: its conditions and the ads location taken from "action_args". AdsLocation
	/// stays null when "action_args" is absent, because Clear does not set it.
	/// </summary>
	public class PointCutActionConditions
	{
		public List<PointCutCondition> Conditions { get; private set; }
		public string Name { get; private set; }
		public string AdsLocation { get; private set; }

		public PointCutActionConditions()
		{
			Clear();
		}

		public PointCutActionConditions(JObject jsonPointCut)
		{
			Clear();

			Name = jsonPointCut.SafeGetString("name");

			if (jsonPointCut["conditions"] != null)
			{
				foreach(JToken jsonCondition in jsonPointCut["conditions"])
				{
					Conditions.Add(new PointCutCondition(jsonCondition));
				}
			}
			JToken jsonAction = jsonPointCut["action_args"];
			if (jsonAction != null)
			{
				AdsLocation = jsonAction.SafeGetString("ads_location");
			}
		}

		private void Clear()
		{
			Name = "";
			Conditions = new List<PointCutCondition>();
		}
	}
	#endregion
}
