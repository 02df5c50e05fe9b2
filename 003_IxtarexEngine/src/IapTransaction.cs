/*
 * Wraps a purchase transaction JSON object and parses it once, at construction, into typed
 * properties. Parse marks the transaction invalid and stops when transaction_id is absent.
 * Otherwise it reads every field and builds the nested billing and item objects when those keys
 * hold JSON objects. GetBasicPurchaseInfo then reduces the parsed item to a single type and
 * amount, and ToString returns the raw JSON.
 */
using System.Linq;
using Ixtarex.OnlinePlatform;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Result of GetBasicPurchaseInfo. ItemType stays "Unknown" and Amount stays 0 when no item
    /// could be read.
    /// </summary>
    public class BasicPurchaseInfo
    {
        public string ItemType { get; set; } = "Unknown";
        public int Amount { get; set; }
    }

    public class IapTransaction
    {
        public JObject Json { get; protected set; }
        public string TransactionId { get; protected set; }
        public TransactionResult TransactionState { get; protected set; }
        public string TransactionTime { get; protected set; }
        public int Error { get; protected set; }
        public string ErrorMessage { get; protected set; }
        public string ErrorString { get; protected set; }
        public int PaymentState { get; protected set; }
        public int ProcessCount { get; protected set; }
        public bool Restore { get; protected set; }
        public int SecondsBeforeTransaction { get; protected set; }
        public string Timestamp { get; protected set; }
        public string BillingName { get; protected set; }
		public string BillingType { get; protected set; }
		public IapBillingMethod Billing { get; protected set; }
        public IapStoreItem Item { get; protected set; }
        public bool Valid { get; protected set; }

        public IapTransaction(string jsonString)
            : this(Ixtarex.Util.Json.LoadObject(jsonString))
        {
        }
        
        public IapTransaction(JObject obj)
        {
            Json = obj;
            Parse();
        }
        
        void Parse()
        {
            // Valid becomes false only when transaction_id is absent. In that case every other
            // property keeps its default, so the string properties stay null rather than empty.
            Valid = true;
            if (Json["transaction_id"] == null)
            {
                Valid = false;
                return;
            }

            TransactionId = (string)Json["transaction_id"] ?? "";
            // The numeric and boolean casts below have no fallback, so a transaction with an id
            // also needs these keys to hold values of the matching type.
            TransactionState = (TransactionResult)(int)Json["transaction_state"];
            TransactionTime = (string)Json["transaction_time"] ?? "";
            Error = (int)Json["error"];
            ErrorMessage = (string)Json["error_message"] ?? "";
            ErrorString = (string)Json["error_string"] ?? "";
            PaymentState = (int)Json["payment_state"];
            ProcessCount = (int)Json["process_count"];
            Restore = (bool)Json["restore"];
            SecondsBeforeTransaction = (int)Json["seconds_before_transaction"];
            Timestamp = (string)Json["timestamp"] ?? "";
			BillingName = (string)Json["billing_name"] ?? "";
			BillingType = (string)Json["billing_type"] ?? "";
            // Billing and Item stay null when their keys are missing or do not hold JSON objects,
            // which is why GetBasicPurchaseInfo checks Item for null.
            var billingJson = Json["billing"] as JObject;
            if (billingJson != null)
            {
                Billing = new IapBillingMethod(billingJson);
            }
            
            var item = Json["item"] as JObject;
            if (item != null)
            {
                Item = new IapStoreItem(item);
            }
        }

        public bool IsCacheInfoMissing()
        {
            // A restored transaction counts as missing cache info whatever its Error value is.
            return Error == -201 || Restore; // -201 - Missing cache info
        }

        public BasicPurchaseInfo GetBasicPurchaseInfo()
        {
            int amount = 0;
            string type = "Unknown";
            if (Item != null)
            {
                // A bundle reports its first bundle entry: if the first entry is item "gems" with
                // quantity 50, the result is ItemType "gems" and Amount 50. A null or empty entry
                // list leaves the defaults.
                if (Item.ItemType == "bundleable" || Item.ItemType == "bundle")
                {
                    IapBundleItem itemInfo = Item.BundleItems?.FirstOrDefault();
                    if (itemInfo != null)
                    {
                        amount = itemInfo.Quantity;
                        type = itemInfo.Item;
                    }
                }
                else
                {
                    amount = Item.Quantity;
                    type = Item.ItemType;
                }
            }

            return new BasicPurchaseInfo {Amount = amount, ItemType = type};
        }

        public override string ToString()
        {
            return Json.ToString();
        }
    }
}
