/*
 * Loads a ban's localized message assets once per ban from a JSON file beside the world's
 * localization tables, and narrows the parsed object to the entry for the ban's text id when one
 * exists.
 */
using Ixtarex.OnlinePlatform;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;
using System;

namespace Ixtarex.Engine
{
    public static class BannedFromExtension
    {
        /// <summary>
        /// Load ban message from config file
        /// </summary>
        public static void LoadBanAssetsFromFile(this BannedFrom ban, World world) {
            try {
                if (ban.BanAssets != null) {
                    return;
                }
                // With no localization formatter the prefix formats as empty, so an asset name of
                // "ban" yields just "ban.json".
                string assetsPath = string.Format("{0}{1}.json", world.LocalizationFormatter?.TablesLocation,
                                    ban.AssetName);
                if (TalrolinStream.Exists(assetsPath)) {
                    string assetsContent = AssetStream.ReadAllText(assetsPath);
                    ban.BanAssets = Json.LoadObject(assetsContent);
                    JToken language;
                    if (ban.BanAssets != null && ban.BanAssets.TryGetValue(ban.TextId, out language)) {
                        ban.BanAssets = language as JObject;
                    }
                }                
            } catch (Exception) {                
            }
        }
    }
}
