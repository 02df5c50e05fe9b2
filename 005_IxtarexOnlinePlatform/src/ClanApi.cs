using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// Contains helper methods for accessing Clan APIs while hiding implementation details.
    /// </summary>
    public static class ClanApi
    {
        /// <summary>
        /// These are the default paging values shared by the clan search and listing methods.
        /// </summary>
        public const int BaseOffset = 0;
        public const int BaseLimit = 100;

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that creates a clan using the given parameters.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="clanName">The clan name.</param>
        /// <param name="clanCategory">The clan's category.</param>
        /// <param name="clanDescription">The clan's description.</param>
        /// <param name="clanMaxSize">The clan's max size.</param>
        /// <param name="clanMembership">The method of membership among the clan's members.</param>
        /// <param name="clanType">The clan's type.</param>
        /// <param name="clanVisibility">The desired visibility setting.</param>
        /// <param name="clanAvatarUrl">The URL to the group's representative avatar.</param>
        /// <param name="score">The current score value.</param>
        /// <param name="matchmakingScore">The score value for matchmaking purposes.</param>
        /// <param name="recommendationScore">The score value for recommendation-related purposes.</param>
        /// <param name="recommendationFilter">A filter value for recommendation purposes.</param>
        /// <param name="customParams">Custom fields to assign to the clan.</param>
        /// <returns>A federation request that creates a clan.</returns>
        public static FedRequestMessage CreateClan(Session session,
                                                    string clanName,
                                                    string clanCategory = "Clan",
                                                    string clanDescription = null,
                                                    int?   clanMaxSize = null,
                                                    ClanMembership clanMembership = null,
                                                    ClanType clanType = null,
                                                    ClanVisibility clanVisibility = null,
                                                    string clanAvatarUrl = null,
                                                    int? score = null,
                                                    int? matchmakingScore = null,
                                                    int? recommendationScore = null,
                                                    string recommendationFilter = null,
                                                    CustomProperties customParams = null)
        {
            var createClan = "groups";
            var r = new FedRequestMessage(OnlineService.Social, createClan, session, "social_group")
            {
                Method = HttpMethod.Post,
                Parameters =
                {
                    ["name"] = clanName,
                    ["category"] = clanCategory
                }
            };

            // Optional fields go through TryAdd so they are left out when null. Name and category
            // are always sent, even when null.
            r.Parameters.TryAdd("description", clanDescription);
            r.Parameters.TryAdd("member_limit", clanMaxSize);
            // Create always sends membership, type and visibility, falling back to owner_approved,
            // clan and member when they are not given.
            r.Parameters["membership"] = clanMembership?.Membership ?? ClanMembership.OwnerApproved.Membership;
            r.Parameters["type"] = clanType?.Type ?? ClanType.Clan.Type;
            r.Parameters["visibility"] = clanVisibility?.Visibility ?? ClanVisibility.Member.Visibility;
            r.Parameters.TryAdd("avatar", clanAvatarUrl);
            r.Parameters.TryAdd("score", score);
            r.Parameters.TryAdd("matchmaking_score", matchmakingScore);
            r.Parameters.TryAdd("recommendation_score", recommendationScore);
            r.Parameters.TryAdd("recommendation_filter", recommendationFilter);
            // Custom fields are added last and converted with JsonInterpretedConverter.
            r.Parameters.AddCustomFields(customParams, converter: new JsonInterpretedConverter());

            return r;
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that can be used to modify parameters of a clan.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="clanId">The ID of the clan to update.</param>
        /// <param name="clanName">The clan name.</param>
        /// <param name="clanCategory">The clan's category.</param>
        /// <param name="clanDescription">The clan's description.</param>
        /// <param name="clanMaxSize">The clan's max size.</param>
        /// <param name="clanMembership">The method of membership among the clan's members.</param>
        /// <param name="clanType">The clan's type.</param>
        /// <param name="clanVisibility">The desired visibility setting.</param>
        /// <param name="clanAvatarUrl">The URL to the group's representative avatar.</param>
        /// <param name="clanScore">The current score value.</param>
        /// <param name="matchmakingScore">The score value for matchmaking purposes.</param>
        /// <param name="recommendationScore">The score value for recommendation-related purposes.</param>
        /// <param name="recommendationFilter">A filter value for recommendation purposes.</param>
        /// <param name="customParams">Custom fields to assign to the clan.</param>
        /// <param name="promoteToOwnerCredentials">List of the clan members who is going to be promoted to a member with the owner status.</param>
        /// <param name="demoteFromOwnerCredentials">List of the clan members who is going to be demoted from owner to regular member.</param>
        /// <returns>A federation request that can be used to update information about the clan.</returns>
        public static FedRequestMessage UpdateClan(Session session,
                                                    string clanId = null,
                                                    string clanName = null,
                                                    string clanCategory = null,
                                                    string clanDescription = null,
                                                    int?   clanMaxSize = null,
                                                    ClanMembership clanMembership = null,
                                                    ClanType clanType = null,
                                                    ClanVisibility clanVisibility = null,
                                                    string clanAvatarUrl = null,
                                                    int? clanScore = null,
                                                    int? matchmakingScore = null,
                                                    int? recommendationScore = null,
                                                    string recommendationFilter = null,
                                                    CustomProperties customParams = null,
                                                    IEnumerable<string> promoteToOwnerCredentials = null,
                                                    IEnumerable<string> demoteFromOwnerCredentials = null)
        {
            // A null clanId gives the path "groups/", which targets the collection instead of one
            // clan.
            var updateClan = $"groups/{clanId}";
            // Update asks for both the group scope and the admin scope.
            var r = new FedRequestMessage(OnlineService.Social, updateClan, session, "social_group social_admin")
            {
                Method = HttpMethod.Post
            };
            // Update sends only the fields that are non-null, with no defaults, so unchanged
            // fields stay out of the request.
            r.Parameters.TryAdd("name", clanName);
            r.Parameters.TryAdd("category", clanCategory);
            r.Parameters.TryAdd("description", clanDescription);
            r.Parameters.TryAdd("member_limit", clanMaxSize);
            r.Parameters.TryAdd("membership", clanMembership?.Membership);
            r.Parameters.TryAdd("type", clanType?.Type);
            r.Parameters.TryAdd("visibility", clanVisibility?.Visibility);
            r.Parameters.TryAdd("avatar", clanAvatarUrl);
            r.Parameters.TryAdd("score", clanScore);
            r.Parameters.TryAdd("matchmaking_score", matchmakingScore);
            r.Parameters.TryAdd("recommendation_score", recommendationScore);
            r.Parameters.TryAdd("recommendation_filter", recommendationFilter);
            r.Parameters.AddCustomFields(customParams, converter: new JsonInterpretedConverter());
            // The owner promotion and demotion lists are added as enumerables, and their wire
            // format is left to the parameter serializer.
            r.Parameters.TryAdd("promote_owners", promoteToOwnerCredentials);
            r.Parameters.TryAdd("demote_owners", demoteFromOwnerCredentials);

            return r;
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to delete the selected clan.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="clanId">The ID of the clan to delete.</param>
        /// <returns>A federation request that can be used to delete a clan.</returns>
        public static FedRequestMessage DeleteClan(Session session, string clanId)
        {
            // Deletion is a POST to a "delete" sub-path, not an HTTP DELETE, and it uses only the
            // plain "social" scope.
            var deleteClan = $"groups/{clanId}/delete";
            return new FedRequestMessage(OnlineService.Social, deleteClan, session, "social")
            {
                Method = HttpMethod.Post
            };
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to delete the selected clan using a token with additional admin privileges.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="clanId">The ID of the clan to delete.</param>
        /// <returns>A federation request that can be used to delete a clan.</returns>
        public static FedRequestMessage DeleteClanAsAdmin(Session session, string clanId)
        {
            var deleteClan = $"groups/{clanId}/delete";
			// This builds the same path as DeleteClan but requests a broader set of scopes.
			return new FedRequestMessage(OnlineService.Social, deleteClan, session, "social social_admin social_clan social_group")
			{
				Method = HttpMethod.Post
			};
		}

        /// <summary>
        /// Transforms the current group into a clan based on the feature configuration for the selected clan category.
        /// A new category can be also selected - the category list is returned from the Get Configuration Service.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="clanId">The ID of the clan which would like to transform into a clan.</param>
        /// <param name="clanCategory">The ID of the category would like to assign to the new clan.</param>
        /// <param name="currency">Optional. The amount of currency you wish to grant at clan creation time.</param>
        /// <param name="score">Optional. Score is being used to calculate the clan/group ranking between different feature configuration aspects: attendance, positions, clans among other configuration fields. A client would like to see on top in the ranking board.</param>
        /// <param name="inventory">Optional. Inventory is used to store virtual items, collectibles or assets let's say.</param>
        /// <param name="matchmakingScore">Optional. Used for a match-up engine and to match the clan with the exact algorithm.</param>
        /// <param name="recommendationScore">Optional. To recommend a clan based on a predefined score, it is not about a clan score that is shown on a scoreboard.</param>
        /// <param name="recommendationFilter">Optional. Additional feature to recommend a clan based on a string or value you would like to match. Kairos will search for clans with the set string and recommend those clans to the client.</param>
        /// <param name="daysOfflineBeforeAutomaticDemotion">Optional. Used when a configuration option says that a clan admin is automatically demoted when a user has gone offline. This parameter can change the value from the configuration.</param>
        /// <returns>A federation request that transforms a group into a clan.</returns>
        public static FedRequestMessage TransformGroupToClan(Session session, 
                                                             string clanId, 
                                                             string clanCategory, 
                                                             int? currency = null, 
                                                             int? score = null, 
                                                             Dictionary<string, object> inventory = null, 
                                                             int? matchmakingScore = null,
                                                             int? recommendationScore = null,
                                                             string recommendationFilter = null,
                                                             int? daysOfflineBeforeAutomaticDemotion = null)
        {
            // The category is always sent; the other settings are sent only when non-null.
            var transformGroupToClan = $"groups/{clanId}/to_clan";
            var r = new FedRequestMessage(OnlineService.Social, transformGroupToClan, session, "social_group")
            {
                Method = HttpMethod.Post,
                Parameters = { ["category"] = clanCategory }
            };
            r.Parameters.TryAdd("currency", currency);
            r.Parameters.TryAdd("score", score);
            // The inventory dictionary is passed as is, and how it is nested is decided by the
            // serializer.
            r.Parameters.TryAdd("inventory", inventory);
            r.Parameters.TryAdd("matchmaking_score", matchmakingScore);
            r.Parameters.TryAdd("recommendation_score", recommendationScore);
            r.Parameters.TryAdd("recommendation_filter", recommendationFilter);
            r.Parameters.TryAdd("days_offline_before_demotion", daysOfflineBeforeAutomaticDemotion);
            return r;
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to get the clan information by calling its ID.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="clanId">The ID of the clan you would like to get information about.</param>
        /// <returns>A federation request that can be used to obtain information about a clan.</returns>
        public static FedRequestMessage ShowClan(Session session, string clanId)
        {
            var showClan = $"groups/{clanId}";
            return new FedRequestMessage(OnlineService.Social, showClan, session, "social")
            {
                Method = HttpMethod.Get
            };
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to get clans configuration.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <returns>Clans' configuration.</returns>
        public static FedRequestMessage GetClanConfiguration(Session session)
        {
            // This path starts with a slash, unlike the other clan paths, and reads the
            // configuration with the admin scope.
            var showClanConfiguration = $"/groups/config";
            return new FedRequestMessage(OnlineService.Social, showClanConfiguration, session, "social_admin")
            {
                Method = HttpMethod.Get
            };
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to modify clans configuration.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="config">The configuration object.</param>
        /// <returns>A federation request that can be used to update clans' configuration.</returns>
        public static FedRequestMessage UpdateClanConfiguration(Session session, JObject config)
        {
            // The whole configuration object is sent under "configuration"; a null config leaves
            // the parameter out.
            var updateClanConfiguration = $"/groups/config";
            var r = new FedRequestMessage(OnlineService.Social, updateClanConfiguration, session, "social_admin")
            {
                Method = HttpMethod.Post
            };
            r.Parameters.TryAdd("configuration", config);
            return r;
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that gets a single clan custom field's value.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="clanId">The ID of the clan you would like to get a clan custom field value about.</param>
        /// <param name="clanField">The clan custom field name.</param>
        /// <returns>A federation request that can be used to get a clan's custom field value.</returns>
        public static FedRequestMessage GetClanField(Session session, string clanId, string clanField)
        {
            var getClanField = $"groups/{clanId}/fields/{clanField}";
            return new FedRequestMessage(OnlineService.Social, getClanField, session, "social")
            {
                Method = HttpMethod.Get
            };
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to set a clan custom field value.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="clanId">The ID of the clan that owns the custom field you are going to set.</param>
        /// <param name="clanField">The clan custom field that would like to set.</param>
        /// <param name="clanFieldValue">The clan custom field value.</param>
        /// <returns>A federation request that can be used to set a clan custom field value.</returns>
        public static FedRequestMessage SetClanField(Session session, string clanId, string clanField, string clanFieldValue)
        {
            // The value is always sent as "object" with no operation, so it is a plain set. A null
            // value throws on ToString.
            var setClanField = $"groups/{clanId}/fields/{clanField}";
            return new FedRequestMessage(OnlineService.Social, setClanField, session, "social")
            {
                Method = HttpMethod.Post,
                Parameters = { ["object"] = clanFieldValue.ToString() }
            };
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to increment an existing clan custom field value.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="clanId">The ID of the clan that owns the custom field you are going to set.</param>
        /// <param name="clanField">The clan custom field that would like to set.</param>
        /// <param name="clanFieldIncrementBy">The amount to add to the clan custom field value.</param>
        /// <returns>A federation request that can be used to increment a clan custom field value.</returns>
        public static FedRequestMessage IncrementClanField(Session session, string clanId, string clanField, int clanFieldIncrementBy)
        {
            // The path is the same as SetClanField; the "inc" operation turns the write into an
            // increment. Example: a value of 5 is sent as "5".
            var setClanField = $"groups/{clanId}/fields/{clanField}";
            return new FedRequestMessage(OnlineService.Social, setClanField, session, "social")
            {
                Method = HttpMethod.Post,
                Parameters =
                {
                    ["object"] = clanFieldIncrementBy.ToString(),
                    ["operation"] = "inc"
                }
            };
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to decrement an existing clan custom field value.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="clanId">The ID of the clan that owns the custom field you are going to set.</param>
        /// <param name="clanField">The clan custom field that would like to set.</param>
        /// <param name="clanFieldDecrementBy">The amount to subtract from the clan custom field value.</param>
        /// <returns>A federation request that can be used to decrement a clan custom field value.</returns>
        public static FedRequestMessage DecrementClanField(Session session, string clanId, string clanField, object clanFieldDecrementBy)
        {
            // The amount here is an object, not an int like the increment, so any value's ToString
            // is sent. A null throws.
            var setClanField = $"groups/{clanId}/fields/{clanField}";
            return new FedRequestMessage(OnlineService.Social, setClanField, session, "social")
            {
                Method = HttpMethod.Post,
                Parameters =
                {
                    ["object"] =  clanFieldDecrementBy.ToString(),
                    ["operation"] = "dec"
                }
            };
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to search clans based on a given category. Allows result paging via an offset and a pageSize parameters.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="category">The target category.</param>
        /// <param name="limit">The maximum number of items to retrieve in a page.</param>
        /// <param name="offset">The page number used for obtaining result pages.</param>
        /// <returns>A federation request that can be used to find clans by category.</returns>
        public static FedRequestMessage SearchClans(Session session, string category = null, int limit = BaseLimit, int offset = BaseOffset)
        {
            // Limit and offset always have values, so they are always sent. The category is left
            // out when null, which searches every category.
            var searchClans = $"groups";
            var r = new FedRequestMessage(OnlineService.Social, searchClans, session, "social")
            {
                Method = HttpMethod.Get
            };
            r.Parameters.TryAdd("category", category);
            r.Parameters.TryAdd("limit", limit);
            r.Parameters.TryAdd("offset", offset);
            return r;
        }
        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to search the closest available group by its matchmaking score.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="category">The target category the group must be filtered in.</param>
        /// <param name="limit">The maximum number of items to retrieve in a page.</param>
        /// <param name="score">The target matchmaking score to be used.</param>
        /// <returns>A federation request that can be used to find the closest clan by its matchmaking score.</returns>
        public static FedRequestMessage SearchClansByMatchmakingScore(Session session, string category, int limit = BaseLimit, int? score = null)
        {
            // The category goes into the path, so a null category leaves an empty segment. The
            // score is sent only when given.
            var searchClansByMatchmakingScore = $"groups/categories/{category}/find/matchmaking_score";
            var r = new FedRequestMessage(OnlineService.Social,
                                    searchClansByMatchmakingScore, session, "social")
            {
                Method = HttpMethod.Get
            };
            r.Parameters.TryAdd("limit", limit);
            r.Parameters.TryAdd("score", score);
            return r;
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to search the closest available group by its recommendation score.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="category">The target category the group must be filtered in.</param>
        /// <param name="exactMatchFilter">The recommendation filter string to be sent.</param>
        /// <param name="limit">The maximum number of items to retrieve.</param>
        /// <param name="score">The target recommendation score to be used.</param>
        /// <returns>A federation request that can be used to find the closest clan by its recommendation score.</returns>
        public static FedRequestMessage SearchClansByRecommendationScore(Session session, string category, string exactMatchFilter, int limit = BaseLimit, int? score = null)
        {
            // The filter is sent as is, for exact matching, and is left out when null.
            string searchClansByRecommendationScore = $"groups/categories/{category}/find/recommendation_score";
            var r = new FedRequestMessage(OnlineService.Social,
                                    searchClansByRecommendationScore, session, "social")
            {
                Method = HttpMethod.Get
            };
            r.Parameters.TryAdd("limit", limit);
            r.Parameters.TryAdd("score", score);
            r.Parameters.TryAdd("filter", exactMatchFilter);
            return r;
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to search the closest available group by its keyword.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="category">The target category the group must be filtered in.</param>
        /// <param name="keywords">The target keyword to be matched.</param>
        /// <param name="limit">The maximum number of items to retrieve in a page.</param>
        /// <param name="offset">The page number used for obtaining result pages.</param>
        /// <returns>A federation request that can be used to find the closest clan by its keyword.</returns>
        public static FedRequestMessage SearchClansByKeywords(Session session, string category, string keywords, int limit = BaseLimit, int offset = BaseOffset)
        {
            // Keyword search pages with offset, unlike the two score searches, which take only a
            // limit.
            var searchClansByKeywords = $"groups/categories/{category}/find/keyword";
            var r = new FedRequestMessage(OnlineService.Social, searchClansByKeywords, session, "social")
            {
                Method = HttpMethod.Get
            };
            r.Parameters.TryAdd("keywords", keywords);
            r.Parameters.TryAdd("limit", limit);
            r.Parameters.TryAdd("offset", offset);
            return r;
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to join a clan.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="clanId">The ID of the clan to join.</param>
        /// <param name="alertKairos">Whether the client make send callbacks on additional protocols.</param>
        /// <returns>A federation request that can be used to join a clan.</returns>
        public static FedRequestMessage JoinClan(Session session, string clanId, bool alertKairos = true)
        {
            // "me" makes the authenticated user the member. The flag is sent with bool.ToString,
            // so the values are "True" or "False".
            var addMembership = $"groups/{clanId}/members";
            var r = new FedRequestMessage(OnlineService.Social, addMembership, session, "social")
            {
                Method = HttpMethod.Post,
                Parameters =
                {
                    ["credential"] = "me",
                    ["alert_kairos"] = alertKairos.ToString()
                }
            };
            return r;
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to leave a clan.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="clanId">The ID of the clan to leave.</param>
        /// <returns>A federation request that can be used to leave a clan.</returns>
        public static FedRequestMessage LeaveClan(Session session, string clanId)
        {
            // The literal "me" in the path removes the authenticated user's own membership.
            var deleteMembership = $"groups/{clanId}/members/me/delete";
            return new FedRequestMessage(OnlineService.Social, deleteMembership, session, "social")
            {
                Method = HttpMethod.Post
            };
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to add a member to a clan.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="clanId">The ID of the clan.</param>
        /// <param name="credential">The player credential that someone wants to add.</param>
        /// <param name="alertKairos">Whether client makes send callbacks on additional protocols.</param>
        /// <returns>A federation request that can be used to add a member to a clan.</returns>
        public static FedRequestMessage AddMember(Session session, string clanId, Credential credential, bool alertKairos = true)
        {
            var addMembership = $"groups/{clanId}/members";
            var r = new FedRequestMessage(OnlineService.Social, addMembership, session, "social")
            {
                Method = HttpMethod.Post
            };
            // AddMember sends the credential in the body as a string, while DeleteMember puts it,
            // URL-encoded, in the path.
            r.Parameters.TryAdd("credential", (string)credential);
            // The alert flag is always set and uses capitalised bool text, as in JoinClan.
            r.Parameters["alert_kairos"] = alertKairos.ToString();
            return r;   
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to delete a member from a clan.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="clanId">The ID of the clan.</param>
        /// <param name="credential">The player credential that someone wants to delete.</param>
        /// <returns>A federation request that can be used to delete a member from a clan.</returns>
        public static FedRequestMessage DeleteMember(Session session, string clanId, Credential credential)
        {
            var deleteMembership = $"groups/{clanId}/members/{credential.ToUrlEncodedString()}/delete";
            return new FedRequestMessage(OnlineService.Social, deleteMembership, session, "social")
            {
                Method = HttpMethod.Post
            };
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to list the members of a clan.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="clanId">The ID of the clan.</param>
        /// <param name="limit">The maximum number of items to retrieve in a page.</param>
        /// <param name="offset">The page number used for obtaining result pages.</param>
        /// <param name="showOnlyOwners">Show only clan owners. False by default.</param>
        /// <returns>A federation request that can be used to list the members of a clan.</returns>
        public static FedRequestMessage ListMembers(Session session, string clanId, int limit = BaseLimit, int offset = BaseOffset, bool showOnlyOwners = false)
        {
            // The owners flag is sent as "True" or "False" text.
            var listMembership = $"groups/{clanId}/members";
            return new FedRequestMessage(OnlineService.Social, listMembership, session, "social")
            {
                Method = HttpMethod.Get,
                Parameters =
                {
                    ["limit"] = limit.ToString(),
                    ["offset"] = offset.ToString(),
                    ["owners"] = showOnlyOwners.ToString()
                }
            };
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to show a clan membership for a member.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="clanId">The ID of the clan.</param>
        /// <param name="credential">The player credential that someone wants to check.</param>
        /// <returns>A federation request that can be used to check a member of a clan.</returns>
        public static FedRequestMessage CheckMembership(Session session, string clanId, Credential credential)
        {
            var showMembership = $"groups/{clanId}/members/{credential.ToUrlEncodedString()}";
            return new FedRequestMessage(OnlineService.Social, showMembership, session, "social")
            {
                Method = HttpMethod.Get
            };
        }

        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> that allows to update a member fields.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="clanId">The ID of the clan.</param>
        /// <param name="credential">The player credential that someone wants to check.</param>
        /// <param name="customFields">The custom fields that are to be assigned to a member entity.</param>
        /// <returns>A federation request that can be used to update the custom fields of a member from a clan.</returns>
        public static FedRequestMessage MemberUpdateCustomFields(Session session, string clanId, Credential credential, CustomProperties customFields)
        {
            // This POSTs to the membership path with only custom fields; an empty or null set
            // sends a bare update.
            var memberUpdateFields = $"groups/{clanId}/members/{credential.ToUrlEncodedString()}";
            var r = new FedRequestMessage(OnlineService.Social, memberUpdateFields, session, "social")
            {
                Method = HttpMethod.Post
            };
            r.Parameters.AddCustomFields(customFields, converter: new JsonInterpretedConverter());
            return r;
        }
    }
}
