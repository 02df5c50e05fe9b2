/*
 * Describes a ban reported by the server and resolves its localized message.
 * FromForbiddenHttpRequest builds an instance from an error body. LoadBanAssetsFromFederation then
 * fetches the named JSON asset through the session's AssetsService and narrows it to the TextId
 * entry. GetLocalizedMessage reads one language from that entry, so the load must finish first;
 * before that it returns an empty string.
 */
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtarex.OnlinePlatform
{
    public class BannedFrom : RoutedEventArgs
    {
        [JsonProperty]
        public string From { get; private set; }
        [JsonProperty]
        public string AssetName { get; private set; }
        [JsonProperty]
        public string TextId { get; private set; }
        [JsonProperty]
        public string DebugError { get; private set; }
        [JsonProperty]
        public JObject BanAssets { get; set; }
        public BannedFrom() { }
        public BannedFrom(string from, string assetName, string textId, string debugError = "")
        {
            this.From = from;
            this.AssetName = assetName;
            this.TextId = textId;
            this.DebugError = debugError;
        }
        public BannedFrom(string from, string assetName, string textId, JObject assets)
        {
            this.From = from;
            this.AssetName = assetName;
            this.TextId = textId;
            this.BanAssets = assets;
        }
        public async Task LoadBanAssetsFromFederation(CancellationToken ct, Session session)
        {
            try
            {
                // Assets already present, from the JObject constructor or an earlier load, are
                // kept and nothing is fetched.
                if (BanAssets != null)
                    return;
                BanAssets = await session.GetService<AssetsService>().GetJsonAsset(AssetName, ct);

                JToken loc;
                // If TextId is missing, BanAssets stays the whole fetched asset; if the entry is
                // not an object, the 'as' cast leaves BanAssets null.
                if (BanAssets != null && BanAssets.TryGetValue(TextId, out loc))
                    BanAssets = loc as JObject;
            }
            catch (Exception e)
            {
                // Any failure, including cancellation through ct, is logged and not rethrown, so
                // the task completes with BanAssets possibly null.
                Ixtarex.Logs.Log.Error(e.Message, "BannedFrom", null, e);
            }
        }
        public string GetLocalizedMessage(string language)
        {
            JToken loc;
            if (BanAssets != null && BanAssets.TryGetValue(language, out loc))
                return loc.ToString();
            else
                return "";
        }

        /// <summary>
        /// Fields the body does not provide keep these defaults. The description may be a JSON
        /// string whose 'reason' is itself a JSON string; each level that parses replaces
        /// jDescription, and the innermost object reached supplies asset_name, text_id and error.
        /// </summary>
        public static BannedFrom FromForbiddenHttpRequest(JObject body)
        {
            var federation = OnlineService.Authentication.ToString();
            var assetName = "default_ban_messages";
            var textId = "text_15";
            var debugError = "";

            var jDescription = body;

            var strDescription = jDescription.SafeGetString("description", "");
            // A string that is not a JSON object is skipped.
            if (!String.IsNullOrEmpty(strDescription))
            {
                try { jDescription = JObject.Parse(strDescription); }
                catch (JsonException) { }
            }

            var strReason = jDescription?.SafeGetString("reason", "");
            if (!String.IsNullOrEmpty(strReason))
            {
                try { jDescription = JObject.Parse(strReason); }
                catch (JsonException) { }
            }

            if (jDescription != null)
            {
                assetName = jDescription.SafeGetString("asset_name", assetName);
                textId = jDescription.SafeGetString("text_id", textId);
                debugError = jDescription.SafeGetString("error", debugError);
            }

            return new BannedFrom(federation, assetName, textId, debugError);
        }
    }
}
