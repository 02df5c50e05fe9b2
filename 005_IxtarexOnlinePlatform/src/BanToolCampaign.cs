/*
 * Builds and sends a ban tool campaign request: a list of suspicious users and a list of sanction
 * types become JSON, which BanToolApi.CreateCampaign turns into a request sent through the
 * session's Federation. CreateCampaign drives the flow, and each private Prepare method returns
 * one named JProperty. These properties are gathered into a single offenses object keyed by
 * property name. GetFeature and GetAsset supply optional message objects, which become JSON null
 * when no asset name and text id are given. Any failure while building or sending is logged along
 * with the offenses built so far, and a null response is returned.
 */
using Ixtarex.Logs;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Json = Ixtarex.Util.Json;

namespace Ixtarex.OnlinePlatform
{
    public class BanToolCampaign
    {
        /// <summary>
        /// ToString().ToLower() turns these names into the "type" value of change_offence_count, so
        /// renaming a member changes the JSON sent, e.g. Reset becomes "reset".
        /// </summary>
        public enum OffensePossibleChange { Increase, Decrease, Reset };

        /// <summary>
        /// Supplies both the request builder and the Federation used to send, so it must be set
        /// before CreateCampaign is called.
        /// </summary>
        public Session Session { get; private set; }

        public BanToolCampaign(Session session)
        {
            Session = session;
        }

        /// <summary>
        /// Returns the server response, or null if anything threw, since the exception handler
        /// reports every exception as handled.
        /// </summary>
        public async Task<HttpResponseMessage> CreateCampaign(CancellationToken ct, string credential, string password, List<SuspiciousUser> users, List<AntiCheatSanctionType> actions, string comment)
        {
            HttpResponseMessage response = null;

            // Declared outside the try so the catch can log the offenses even when the failure
            // happens after they were built; it stays null if building failed earlier.
            JObject offenses = null;
            try
            {
                // Build de JSON for suspicious users
                JArray usersJson = PrepareSuspiciousUsers(users);

                // Build the JON for actions selected
                var actionsMap = new List<JProperty>();
                // These flags make chat and social bans share one seshat_ban entry. For example,
                // actions [ChatBan, SocialBan] yield a single property whose features are chat and
                // social, not two properties with the same name.
                var specificBansDone = false;
                var specificUnbansDone = false;
                foreach (AntiCheatSanctionType type in actions)
                {
                    switch (type)
                    {
                        case AntiCheatSanctionType.IncrementOffense: 
                            actionsMap.Add(PrepareChangeOffenseCount(OffensePossibleChange.Increase));
                            break;
                        case AntiCheatSanctionType.DecrementOffense:
                            actionsMap.Add(PrepareChangeOffenseCount(OffensePossibleChange.Decrease));
                            break;
                        case AntiCheatSanctionType.ResetOffense:
                            actionsMap.Add(PrepareChangeOffenseCount(OffensePossibleChange.Reset));
                            break;
                        case AntiCheatSanctionType.SocialBan:
                        case AntiCheatSanctionType.ChatBan:
                            {
                                if (!specificBansDone)
                                {
                                    specificBansDone = true;
                                    // At least one flag is always true here because this branch
                                    // only runs when ChatBan or SocialBan is in the list, so
                                    // PrepareProfileBan's all-false check does not fire. The game
                                    // flag is always false because game bans go through
                                    // disable_account instead.
                                    actionsMap.Add(PrepareProfileBan(0, actions.Contains(AntiCheatSanctionType.ChatBan), actions.Contains(AntiCheatSanctionType.SocialBan), false));
                                }
                                break;
                            }
                        case AntiCheatSanctionType.GameBan:
                            {
                                // Validity 0 and the asset pair give the reason object a filled
                                // asset_name and text_id, whereas the unban below passes neither
                                // and gets a null reason.
                                actionsMap.Add(PreparePermissionsBan(false, 0, "ban_tool_custom_messages", "permission_removal_text"));
                                break;
                            }
                        case AntiCheatSanctionType.SocialUnban:
                        case AntiCheatSanctionType.ChatUnban:
                            {
                                if (!specificUnbansDone)
                                {
                                    specificUnbansDone = true;
                                    actionsMap.Add(PrepareProfileUnban(actions.Contains(AntiCheatSanctionType.ChatUnban), actions.Contains(AntiCheatSanctionType.SocialUnban), false));
                                }
                                break;
                            }
                        case AntiCheatSanctionType.GameUnban:
                            {
                                actionsMap.Add(PreparePermissionsBan(true));
                                break;
                            }
                        case AntiCheatSanctionType.RemoveFromLeaderboard:
                            {
                                actionsMap.Add(PrepareRemoveFromLeaderboard());
                                break;
                            }
                    }
                }

                // offenses is assigned here, before the request is built and sent, so only
                // failures from this line onward have it available for logging.
                offenses = new JObject(actionsMap);

                // Build de request
                var request = BanToolApi.CreateCampaign(Session, credential, password, comment, usersJson, offenses);

                // Send
                response = await Session.Federation.SendRequest(request, ct);
            }
            catch (Exception e)
            {
                // ProcessCreateCampaignException returns true in every case, so the exception is
                // logged and response stays null.
                if (!ProcessCreateCampaignException(e, offenses))
                    throw;
            }

            return response;
        }

        private bool ProcessCreateCampaignException(Exception e, JObject offenses)
        {
            // Problems occured while creating the campaign
            Log.ErrorWhen(e is OnlineRequestFailedException, $"BanToolCampaign.CreateCampaign(...){{offenses={(offenses != null ? Json.ToLogFriendlyString(offenses) : null)}}}", nameof(BanToolCampaign), exception: e);
            // The offenses are rendered with Json.ToLogFriendlyString when present and shown as
            // null when the failure came before they were built.
            Log.Error($"BanToolCampaign.CreateCampaign(...){{offenses={(offenses != null ? Json.ToLogFriendlyString(offenses) : null)}}}", nameof(BanToolCampaign), exception: e);

            return true;
        }

        /// <summary>
        /// Produces one object per user, in list order, with the five fields copied as they stand;
        /// an empty list gives an empty array.
        /// </summary>
        private JArray PrepareSuspiciousUsers(List<SuspiciousUser> users)
        {
            var arrayJson = new JArray();
            foreach (SuspiciousUser user in users)
            {
                var suspiciousUserElementJson = new JObject
                {
                    { "anonymous", user.Anonymous },
                    { "ggi", user.GGI },
                    { "version", user.Version },
                    { "client_id", user.ClientId },
                    { "environment", user.Environnement }
                };

                arrayJson.Add(suspiciousUserElementJson);
            }

           return arrayJson;
        }

        /// <summary>
        /// Builds seshat_ban with validity defaulting to 0 when numberOfDays is null. Each enabled
        /// feature becomes a property whose message comes from GetFeature, which is null here
        /// because no asset is passed.
        /// </summary>
        private JProperty PrepareProfileBan(int? numberOfDays, bool chat, bool social, bool game)
        {
            // Rejects a ban that names no feature at all.
            if (!chat && !social && !game)
                throw new Exception("One of the parameter has to be true.");

            var features = new List<JProperty>();

            // AddIf adds the feature only when its flag is set, so the features object keeps the
            // order chat, social, game.
            features.AddIf(chat, GetFeature("chat"));
            features.AddIf(social, GetFeature("social"));
            features.AddIf(game, GetFeature("game"));

            return new JProperty("seshat_ban"
                               , new JObject
                                 {
                                     {
                                         "params"
                                       , new JObject
                                         {
                                             {
                                                 "validity"
                                               , (numberOfDays != null)? numberOfDays : 0
                                             },
                                             {
                                                 "features"
                                               , new JObject(features)
                                             }
                                         }
                                     }
                                 });
        }

        /// <summary>
        /// Unlike the ban, features are plain names, not message objects. They are joined into one
        /// comma-separated string and wrapped in an array, so chat plus social sends
        /// ["chat,social"].
        /// </summary>
        private JProperty PrepareProfileUnban(bool chat, bool social, bool game)
        {
            if (!chat && !social && !game)
                throw new Exception("One of the parameter has to be true.");

            var features = new List<string>();

            features.AddIf(chat, "chat");
            features.AddIf(social, "social");
            features.AddIf(game, "game");

            return new JProperty("seshat_unban"
                               , new JObject
                                 {
                                     {
                                         "params"
                                       , new JObject
                                         {
                                             {
                                                 "features"
                                               , new JArray(string.Join(",", features))
                                             }
                                         }
                                     }
                                 });
        }

        /// <summary>
        /// Builds disable_account. Here enabled true means restoring the account (GameUnban) and
        /// false means disabling it (GameBan). scope is always sent as null.
        /// </summary>
        private JProperty PreparePermissionsBan(bool enabled, int? numberOfDays = 0, string assetName = null, string textId = null)
        {
            return new JProperty("disable_account"
                               , new JObject
                                 {
                                     {
                                         "params"
                                       , new JObject
                                         {
                                             {
                                                 "validity"
                                               , (numberOfDays != null) ? numberOfDays : 0
                                             },
                                             {
                                                 "status_change"
                                               , new JObject
                                                 {
                                                     { "enable", enabled },
                                                     { "scope", null },
                                                     { "reason", GetAsset(assetName, textId) }
                                                 }
                                             }
                                         }
                                     }
                                 });
        }

        /// <summary>
        /// Carries no parameters, so an empty object is sent as its value.
        /// </summary>
        private JProperty PrepareRemoveFromLeaderboard()
        {
            return new JProperty("remove_from_leaderboards"
                               , new JObject());
        }

        /// <summary>
        /// The property name is the same for all three change kinds, which is why only one
        /// offense-count action fits in a campaign.
        /// </summary>
        private JProperty PrepareChangeOffenseCount(OffensePossibleChange change)
        {
            return new JProperty("change_offence_count"
                               , new JObject
                                 {
                                     { "type", change.ToString().ToLower() }
                                 }
                                );
        }
        /// <summary>
        /// Names the property after the feature, e.g. "chat", with a message built by GetAsset.
        /// </summary>
        private JProperty GetFeature(string name, string assetName = null, string textId = null)
        {
                return new JProperty(name
                                   , new JObject
                                     {
                                         { "message", GetAsset(assetName, textId) }
                                     }
                                    );
        }

        /// <summary>
        /// Returns an object holding asset_name and text_id only when both are non-empty; if either
        /// is null or empty the result is a JSON null token, e.g. ("x", null) gives null.
        /// </summary>
        private JToken GetAsset(string assetName = null, string textId = null)
        {
            var all = !(string.IsNullOrEmpty(assetName) || string.IsNullOrEmpty(textId));

            // Starts as an explicit JSON null so the message or reason key is still written with a
            // null value rather than left out.
            var asset = JValue.CreateNull() as JToken;

            if (all)
            {
                asset = new JObject
                {
                    {"asset_name", assetName},
                    {"text_id", textId}
                };
            }

            return asset;
        }
    }
}
