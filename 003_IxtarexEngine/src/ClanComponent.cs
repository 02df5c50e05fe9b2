/*
 * Holds the player's current clan on a networked component and runs clan operations against the
 * online platform's clan, storage, profanity and social-profile services. Most public operations
 * first check `this.RemoteRequest()`. When `ShouldInvoke` is true they forward the call with its
 * arguments and cast the returned object. Otherwise they call the matching `*Server` method inside
 * a try/catch that logs and falls back to `Failed`. On the server, `ResetClanServer` swaps the
 * `Clan` property, moves the `Changed` listener and fills the world clan cache; changes to `Clan`
 * are handled in `OnPropertyChanged`, which starts or stops clan chat, retargets alerts and raises
 * `ClanReloaded`. Wall-post alerts can trigger a reload, which `LastReloadClan` throttles unless
 * it is forced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.OnlinePlatform;
using Ixtarex.Util;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    [Component("Online Platform/Social/Clan")]
    public class ClanComponent : ClanBaseComponent
    {
        /// <summary>
        /// Start clan chat automatically when a clan is loaded.
        /// </summary>
        public bool AutomaticallyStartClanChat { get; set; }

        /// <summary>
        /// When enabled, the clan reload will be ignored if a minimum amount of time has not passed since last reload.
        /// </summary>
        public int ReloadClanMinSecondsInterval { get; private set; } = 300;

        /// <summary>
        /// Read only by `CreateClanServer`: a profile that already names a clan is refused only
        /// while this is 1 or less, so any larger value lets creation go ahead.
        /// </summary>
        public int MaximumNumberOfClansPerUser { get; set; } = 1;
        /// <summary>
        /// Checked by `CheckIfClanNeedsReloadServer`; a subclass that returns false keeps incoming
        /// wall posts from ever reloading the clan or reaching `AlertReceived`.
        /// </summary>
        public virtual bool ShouldReloadClanOnAlertServer => true;

        /// <summary>
        /// `CreateClan` and `UpdateClan` each route through their own `SharedTask` instance; how
        /// `RunTask` treats overlapping calls is defined by `SharedTask`.
        /// </summary>
        SharedTask<ClanOperationResult> createClanSharedTask = new SharedTask<ClanOperationResult>(false);
        SharedTask<ClanOperationResult> updateClanSharedTask = new SharedTask<ClanOperationResult>(false);

        /// <summary>
        /// Passed to `ClanService` on create, join and get, so a subclass can override it to have
        /// clans built with another rank type.
        /// </summary>
        protected virtual Type ClanRankType => typeof(ClanRank);

        /// <summary>
        /// `sender` is this component; `clan` is the new value of `Clan` and may be null when the
        /// clan was cleared.
        /// </summary>
        public delegate void ClanReloadedHandler(ClanComponent sender, Clan clan);

        /// <summary>
        /// Raised from `OnPropertyChanged` on client and server alike, each time a change of `Clan`
        /// is handled while the component is active.
        /// </summary>
        public event ClanReloadedHandler ClanReloaded;

        #region BACKING_Clan
        [SyncReliable(false)]
        public Clan Clan
        {
            get
            {
                return clan;
            }
            protected set
            {
                // Goes through `NotifySet` rather than writing the field, so the change reaches
                // the handling for `nameof(Clan)` in `OnPropertyChanged`.
                NotifySet(ref clan, value);
            }
        }
        /// <summary>
        /// Null means no clan is loaded; `JoinClanServer` reads this field directly after
        /// `ResetClanServer` has set it.
        /// </summary>
        Clan clan = null;
        #endregion

        #region BACKING_LastReloadClan
        /// <summary>
        /// Retrieves the last time our clan was reloaded from OPS server.
        /// </summary>
        [SyncReliable(false)]
        public DateTime LastReloadClan
        {
            get
            {
                return lastReloadClan;
            }
            protected set
            {
                NotifySet(ref lastReloadClan, value);
            }
        }
        /// <summary>
        /// Starts as `DateTime.MinValue`, so the first reload is never throttled. After a
        /// successful reload at time T, calls before T plus `ReloadClanMinSecondsInterval` (300 by
        /// default) return `TooManyReload`, unless the reload is forced.
        /// </summary>
        DateTime lastReloadClan;
        #endregion

        /// <summary>
        /// When true a random RecommendationScore other than int.MinValue is generated every time the clan is
        /// created or updated, replacing any provided value.
        /// </summary>
        #region BACKING_AutomaticRandomRecommendationScore
        [SyncReliable(false)]
        public bool AutomaticRandomRecommendationScore
        {
            get
            {
                return automaticRandomRecommendationScore;
            }
            protected set
            {
                NotifySet(ref automaticRandomRecommendationScore, value);
            }
        }
        /// <summary>
        /// Defaults to true and the setter is protected, so only a subclass can turn the random
        /// score off.
        /// </summary>
        bool automaticRandomRecommendationScore = true;
        #endregion

        /// <summary>
        /// The one source of random recommendation scores, shared by create, update and search.
        /// </summary>
        FastRandom random = new FastRandom();

        public ClanComponent()
        {
        }

        /// <summary>
        /// Init order on the server: base init, then the alert subscription, then the first clan
        /// load. The subscription comes first so wall posts that arrive during the load are already
        /// handled.
        /// </summary>
        protected override async Task InitAsync(CancellationToken ct)
        {
            await base.InitAsync(ct);

            ct.ThrowIfCancellationRequested();

            // Compared with true, so a null value counts as not being the server; clients only run
            // the base init.
            if (World.IsServer == true)
            {
                StartListenToAlertsServer();

                try
                {
                    // `ReloadClanServer` catches its own failures, so what mostly reaches the
                    // catch below is the cancellation thrown on the next line. That exception is
                    // swallowed after unsubscribing, so init still completes.
                    await ReloadClanServer(ct);
                    ct.ThrowIfCancellationRequested();
                }
                catch (Exception)
                {
                    StopListenToAlertsServer();
                }
            }
        }

        /// <summary>
        /// A synchronization request goes out for every property change while active, not only for
        /// `Clan`; the clan-specific work runs only for `nameof(Clan)`.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);

            if (Active)
            {
                if (propertyName == nameof(Clan))
                {
                    if (World.IsServer == true)
                    {
                        // A non-null clan starts its chat room and a null one kills it. Either
                        // way, the alert targets are rebuilt from the new value.
                        if (Clan != null)
                        {
                            #pragma warning disable 4014
                            // Not awaited, so the property change does not wait on chat start-up.
                            // It uses the component's own `CancellationToken` rather than any
                            // caller's token.
                            StartChatServer(CancellationToken).FireAndForgetTask();
                            #pragma warning restore 4014
                        }
                        else
                        {
                            StopChatServer();
                        }
                        ResetAlertTargets();
                    }

                    ClanReloaded?.Invoke(this, Clan);
                }

                World.Synchronization.RequestSynchronization();
            }
        }

        /// <summary>
        /// Only an initialized server instance has subscriptions and a clan to tear down; a client
        /// just runs the base stop.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();

            if (World.IsServer == true && IsInitialized)
            {
                StopListenToAlertsServer();
                // Started before `Clan` is cleared. `SendWallNotificationServer` reads `Clan` and
                // begins `SendNotification` before its first await, so the logged-out post still
                // targets the clan that is being dropped.
                SendWallNotificationServer(CancellationToken, ClanNotifictionType.LoggedOut).FireAndForgetTask();
                Clan = null;
            }
        }

        #region Validation
        /// <summary>
        /// Shared method for Create and Update clan. Validates the name, category and description and returns a ClanOperationResult.
        /// </summary>
        /// <returns>The result of the check.</returns>
        async Task<PreConditionsResult> CheckPreConditions(CancellationToken ct, string name, string category, string description = null, bool nameRequired = true)
        {
            // A null name becomes empty, while a null category or description stays null. For
            // example, "  Ab " is trimmed to "Ab", which passes the length rule below.
            name = name?.Trim() ?? "";
            category = category?.Trim();
            description = description?.Trim();

            var success = new PreConditionsResult
            {
                Result = ClanOperationResult.Success,
                Name = name,
                Category = category,
                Description = description,
            };

            // Only a create (`nameRequired` true) needs a name; an update may pass none to keep
            // the current one.
            if (nameRequired && string.IsNullOrEmpty(name))
                return new PreConditionsResult
                {
                    Result = ClanOperationResult.BlankName,
                    Name = name,
                    Category = category,
                    Description = description,
                };

            // `&&` binds tighter than `||`. A create needs at least 2 characters, while an update
            // rejects only exactly 1. So "A" fails in both cases, and "" passes for an update.
            if (nameRequired && name.Length < 2 ||
                !nameRequired && name.Length == 1)
            {
                return new PreConditionsResult
                {
                    Result = ClanOperationResult.NameTooShort,
                    Name = name,
                    Category = category,
                    Description = description,
                };
            }

            // An update passes the loaded clan's own category, so this mainly catches a create
            // without one.
            if (string.IsNullOrEmpty(category))
                return new PreConditionsResult
                {
                    Result = ClanOperationResult.InvalidCategory,
                    Name = name,
                    Category = category,
                    Description = description,
                };

            if (Session == null)
                return new PreConditionsResult
                {
                    Result = ClanOperationResult.SessionIsNull,
                    Name = name,
                    Category = category,
                    Description = description,
                };
            // A server slave skips the profanity and duplicate-name checks and accepts the trimmed
            // values as they are.
            if (World.Synchronization.IsServerSlave)
                return success;

            // The name is filtered only when it differs from the loaded clan's name. The
            // description is filtered whenever it is non-empty. For example, an update keeping the
            // name "Wolves" with description "hi" filters just "hi". When both are left out,
            // `tempName` ends up empty and filtering is skipped.
            var needsProfanityCheck = Clan?.Name != name && !string.IsNullOrEmpty(name);
            var tempName = needsProfanityCheck ? name : "";

            tempName = $"{tempName} {description}".Trim();
            if (tempName != "")
            {
                // The services are only required when there is text to filter; a missing one ends
                // validation with `ServiceOrComponentIsNull`.
                var storageService = Session.GetService<StorageService>();
                var profanity = Session.GetService<ProfanityService>();
                if (storageService == null || profanity == null)
                {
                    return new PreConditionsResult
                    {
                        Result = ClanOperationResult.ServiceOrComponentIsNull,
                        Name = name,
                        Category = category,
                        Description = description,
                    };
                }

                // The profile's language selects the filter; with no profile, an empty language is
                // passed.
                var member = await storageService.GetProfile().GetStandardProfile(ct);
                ct.ThrowIfCancellationRequested();

                var profanityResult = await profanity.FilterMessage(member?.Language ?? "", tempName, ct);
                ct.ThrowIfCancellationRequested();

                if (profanityResult.HasBadWords)
                {
                    return new PreConditionsResult
                    {
                        Result = ClanOperationResult.ProfanityCheckFailed,
                        Name = name,
                        Category = category,
                        Description = description,
                    };
                }
            }

            // Case is ignored through `ToLower`, and the loaded clan's own id is excluded, so an
            // update that keeps its name does not match itself. An update with an empty name still
            // runs an unfiltered search of the category. Every search also refreshes the world
            // search cache.
            var nameLower = name.ToLower();
            var overLapSearch = await SearchClansServer(ct, category, name);
            ct.ThrowIfCancellationRequested();
            if (overLapSearch.Any(x => x.Name.ToLower() == nameLower && x.Id != Clan?.Id))
            {
                return new PreConditionsResult
                {
                    Result = ClanOperationResult.ClanWithSameNameExists,
                    Name = name,
                    Category = category,
                    Description = description,
                };
            }

            return success;
        }
        #endregion
        #region EDITOR API
        /// <summary>
        /// Both editor verbs start the call without awaiting it and use the component's own token;
        /// leaving from the editor always leaves all groups.
        /// </summary>
        [Verb("Reload Clan")]
        public void ReloadClanEditor() => ReloadClan(CancellationToken).FireAndForgetTask();

        [Verb("Leave Clan")]
        public void LeaveClanEditor() => LeaveClan(CancellationToken, true).FireAndForgetTask();
        #endregion

        #region SYNC_API
        /// <summary>
        /// The throttle is checked against the synced `LastReloadClan` before forwarding, so a
        /// caller can refuse without a round trip. `ReloadClanServer` applies the same check on its
        /// side.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Server)]
        public async Task<ClanOperationResult> ReloadClan(CancellationToken ct)
        {
            if (DateTime.UtcNow < LastReloadClan.AddSeconds(ReloadClanMinSecondsInterval))
                return ClanOperationResult.TooManyReload;

            // `ShouldInvoke` decides whether to forward the call and return the remote result, or
            // to fall through and run the server method locally.
            var request = this.RemoteRequest();
            if(request.ShouldInvoke)
            {
                return (ClanOperationResult)await request.InvokeAsync(ct);
            }

            var result = ClanOperationResult.Failed;
            try
            {
                 result = await ReloadClanServer(ct);
                 ct.ThrowIfCancellationRequested();
            }
            catch(Exception e)
            {
                LogGeneric(e);
            }

            return result;
        }

        /// <summary>
        /// Public entry point. Score defaults of `int.MinValue` mean "no score"; `CreateClanServer`
        /// turns that marker into null before calling the clan service.
        /// </summary>
        public async Task<ClanOperationResult> CreateClan(
            CancellationToken ct,
            string name,
            string category = "Clan",
            string description = null,
            int clanMaxSize = 15,
            ClanMembership membership = null,
            string avatarUrl = null,
            int matchmakingScore = int.MinValue,
            int recommendationScore = int.MinValue,
            string recommendationFilter = null,
            CustomProperties customParams = null)
        {
            // The lambda captures every argument, so the shared task runs `CreateClanTask` with
            // exactly what this call received.
            return await createClanSharedTask.RunTask(()=> CreateClanTask(ct, name, category, description, clanMaxSize, membership, avatarUrl,
                matchmakingScore, recommendationScore, recommendationFilter, customParams));
        }

        /// <summary>
        /// Validation runs before the forward decision, so it happens on the calling side as well.
        /// The forwarded call carries the original untrimmed arguments, while the local path uses
        /// the trimmed values from `preConditionsResult`.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Server)]
        async Task<ClanOperationResult> CreateClanTask(
            CancellationToken ct,
            string name,
            string category = "Clan",
            string description = null,
            int clanMaxSize = 15,
            ClanMembership membership = null,
            string avatarUrl = null,
            int? matchmakingScore = null,
            int? recommendationScore = null,
            string recommendationFilter = null,
            CustomProperties customParams = null)
        {
            var result = ClanOperationResult.Failed;

            // Name, category and description are all validated with the name required; the first
            // failing rule's code is returned as the result.
            var preConditionsResult = await CheckPreConditions(ct, name, category, description);
            ct.ThrowIfCancellationRequested();

            if (preConditionsResult.Result != ClanOperationResult.Success)
                return preConditionsResult.Result;

            var request = this.RemoteRequest();
            if(request.ShouldInvoke)
            {
                return (ClanOperationResult)await request.InvokeAsync(
                    ct,
                    name,
                    category,
                    description,
                    clanMaxSize,
                    membership,
                    avatarUrl,
                    matchmakingScore,
                    recommendationScore,
                    recommendationFilter,
                    customParams);
            }

            try
            {
                // No plain score is given at creation (null); matchmaking and recommendation
                // scores pass through, and the random recommendation score may replace them later.
                result = await CreateClanServer(ct, preConditionsResult.Name, preConditionsResult.Category,
                    preConditionsResult.Description, clanMaxSize, membership, avatarUrl, null, matchmakingScore,
                    recommendationScore, recommendationFilter, customParams);
            }
            catch (Exception e)
            {
                LogGeneric(e);
            }

            return result;
        }

        /// <summary>
        /// `clanMaxSize` of -1 or any value of zero or less is sent as null by `UpdateClanServer`.
        /// The other arguments are passed on as given.
        /// </summary>
        public async Task<ClanOperationResult> UpdateClan(
        CancellationToken ct,
        string name = null,
        string description = null,
        int clanMaxSize = -1,
        ClanMembership membership = null,
        string avatarUrl = null,
        int? matchmakingScore = null,
        int? recommendationScore = null,
        string recommendationFilter = null,
        CustomProperties customParams = null)
        {
            return await updateClanSharedTask.RunTask(() => UpdateClanTask(ct, name, description, clanMaxSize,
                membership, avatarUrl, matchmakingScore, recommendationScore, recommendationFilter, customParams));
        }

        /// <summary>
        /// An update needs a loaded clan. Validation uses that clan's category with the name
        /// optional. A cancellation during validation returns `Failed` instead of throwing. Unlike
        /// create, the forwarded call sends the trimmed name and description.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Server)]
        async Task<ClanOperationResult> UpdateClanTask(
            CancellationToken ct,
            string name = null,
            string description = null,
            int clanMaxSize = -1,
            ClanMembership membership = null,
            string avatarUrl = null,
            int? matchmakingScore = null,
            int? recommendationScore = null,
            string recommendationFilter = null,
            CustomProperties customParams = null)
        {
            var result = ClanOperationResult.Failed;

            if (Clan == null)
            {
                return result;
            }

            var preConditionsResult = await CheckPreConditions(ct, name, Clan.Category, description, false);
            if (ct.IsCancellationRequested)
            {
                return result;
            }

            if (preConditionsResult.Result != ClanOperationResult.Success)
                return preConditionsResult.Result;

            var request = this.RemoteRequest();
            if(request.ShouldInvoke)
            {
                return (ClanOperationResult)await request.InvokeAsync(
                    ct,
                    preConditionsResult.Name,
                    preConditionsResult.Description,
                    clanMaxSize,
                    membership,
                    avatarUrl,
                    matchmakingScore,
                    recommendationScore,
                    recommendationFilter,
                    customParams);
            }

            try
            {
                // Category is passed as null and score as null; only the arguments from the caller
                // and the validated text go to `UpdateClanServer`.
                result = await UpdateClanServer(ct, preConditionsResult.Name, null, preConditionsResult.Description,
                    clanMaxSize, membership, avatarUrl, null, matchmakingScore,
                    recommendationScore, recommendationFilter, customParams);
                if (ct.IsCancellationRequested)
                {
                    return result;
                }
            }
            catch (Exception e)
            {
                LogGeneric(e);
            }

            return result;
        }

        /// <summary>
        /// A caller with no loaded clan gets `Failed` without forwarding, so the server is not
        /// asked to leave on its behalf.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Server)]
        public async Task<ClanOperationResult> LeaveClan(CancellationToken ct, bool leaveAllGroups)
        {
            var result = ClanOperationResult.Failed;

            if (Clan == null)
            {
                return result;
            }

            var request = this.RemoteRequest();
            if(request.ShouldInvoke)
            {
                return (ClanOperationResult)await request.InvokeAsync(ct, leaveAllGroups);
            }

            try
            {
                result = await LeaveClanServer(ct, leaveAllGroups);
            }
            catch (Exception e)
            {
                LogGeneric(e);
            }

            return result;
        }

        /// <summary>
        /// No loaded-clan check here; `JoinClanServer` resolves the target clan from `clanId`
        /// itself.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Server)]
        public async Task<ClanOperationResult> JoinClan(CancellationToken ct, string clanId)
        {
            var request = this.RemoteRequest();
            if(request.ShouldInvoke)
            {
                return (ClanOperationResult)await request.InvokeAsync(ct, clanId);
            }

            var result = ClanOperationResult.Failed;
            try
            {
                result = await JoinClanServer(ct, clanId);
            }
            catch (Exception e)
            {
                LogGeneric(e);
            }

            return result;
        }
        
        /// <summary>
        /// Both member operations require a loaded clan on the calling side before forwarding. On
        /// the server, `KickMemberServer` relies on this check, because it uses `Clan` directly.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Server)]
        public async Task<ClanOperationResult> AddMember(CancellationToken ct, Credential memberCredential)
        {
            var result = ClanOperationResult.Failed;
            if (Clan == null)
            {
                return result;
            }

            var request = this.RemoteRequest();
            if(request.ShouldInvoke)
            {
                return (ClanOperationResult) await request.InvokeAsync(ct,memberCredential);
            }

            try
            {
                result = await AddMemberServer(ct, memberCredential);
            }
            catch (Exception e)
            {
                LogGeneric(e);
            }

            return result;
        }

        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Server)]
        public async Task<ClanOperationResult> KickMember(CancellationToken ct, Credential memberCredential)
        {
            var result = ClanOperationResult.Failed;
            if (Clan == null)
            {
                return result;
            }

            var request = this.RemoteRequest();
            if(request.ShouldInvoke)
            {
                return (ClanOperationResult) await request.InvokeAsync(ct, memberCredential);
            }

            try
            {
                result = await KickMemberServer(ct, memberCredential);
            }
            catch (Exception e)
            {
                LogGeneric(e);
            }

            return result;
        }

        /// <summary>
        /// An empty id returns null rather than a result object. A clan already in the world cache
        /// is returned as `Success` on either side without forwarding.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Server)]
        public async Task<GetClanResult> GetClan(CancellationToken ct, string clanId)
        {
            if (string.IsNullOrEmpty(clanId))
            {
                return null;
            }

            var preCachedClan = World.Clan?.Cache.GetClan(clanId);
            if (preCachedClan != null)
            {
                return new GetClanResult
                {
                    Clan = preCachedClan,
                    Result = ClanOperationResult.Success,
                };
            }

            var request = this.RemoteRequest();
            if(request.ShouldInvoke)
            {
                return (GetClanResult) await request.InvokeAsync(ct, clanId);
            }

            var clanResult = GetClanResult.Default;
            try
            {
                // Runs with this component's `Session` and `isMyClan` false, so it reads the clan
                // as someone else's.
                clanResult = await GetClanServer(ct, Session, clanId, false);
            }
            catch(Exception e)
            {
                LogGeneric(e);
            }
            return clanResult;
        }

        /// <summary>
        /// An empty category returns an empty list. A search with no keywords and no scores is
        /// served from the world search cache when `TakeRandom` returns a list. Otherwise it is
        /// forwarded or run locally, capped at 100 results, with an empty list on failure.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Server)]
        public async Task<List<Clan>> SearchClans(CancellationToken ct, string category, string keywords = null, int recommendationScore = int.MinValue, int matchmakingScore = int.MinValue)
        {
            if (string.IsNullOrEmpty(category))
            {
                return new List<Clan>();
            }

            if (string.IsNullOrWhiteSpace(keywords) && recommendationScore == int.MinValue &&
                matchmakingScore == int.MinValue)
            {
                var cachedList = World.Clan?.SearchCache.TakeRandom(100, !SceneExtentions.IsServer(World));
                if (cachedList != null)
                {
                    return cachedList;
                }
            }

            var request = this.RemoteRequest();
            if(request.ShouldInvoke)
            {
                return (List<Clan>) await request.InvokeAsync(ct, category, keywords, recommendationScore, matchmakingScore);
            }

            List<Clan> result;
            try
            {
                result = await SearchClansServer(ct, category, keywords, recommendationScore, matchmakingScore, 100);
            }
            catch(Exception e)
            {
                LogGeneric(e);
                result = new List<Clan>();
            }

            return result;
        }
        #endregion

        #region server_functions
        /// <summary>
        /// `force` skips the throttle; `CheckIfClanNeedsReloadServer` sets it when a wall post
        /// names this player as receiver. `NotConnected` and `TooManyReload` are returned before
        /// the try, so nothing is logged for them.
        /// </summary>
        protected virtual async Task<ClanOperationResult> ReloadClanServer(CancellationToken ct, bool force = false)
        {
            if (!IsConnected)
            {
                return ClanOperationResult.NotConnected;
            }

            if (!force)
            {
                if (DateTime.UtcNow < LastReloadClan.AddSeconds(ReloadClanMinSecondsInterval))
                {
                    return ClanOperationResult.TooManyReload;
                }
            }

            var result = ClanOperationResult.Failed;
            try
            {
                var member = await Session.GetService<StorageService>().GetProfile().GetStandardProfile(ct);
                ct.ThrowIfCancellationRequested();

                // The clan id comes from the standard profile first.
                var clanId = member?.Clan;

                // When the profile names no clan, the first group in the social profile is used
                // and written back to the profile, so later reloads find it directly.
                if(string.IsNullOrEmpty(clanId))
                {
                    var socialProfile = await Session.GetService<SocialProfileService>().GetSocialProfile(ct, Session.Credential);
                    ct.ThrowIfCancellationRequested();
                    clanId = socialProfile?.Groups.FirstOrDefault();
                    if (member != null && !string.IsNullOrEmpty(clanId))
                    {
                        member.Clan = clanId;
                        await member.Save(StorageApi.Operation.Index, ct);
                        ct.ThrowIfCancellationRequested();
                    }
                }

                if (!string.IsNullOrEmpty(clanId))
                {
                    // Read before the fetch, which already sets the clan when the player is listed in it.
                    var newClanLoaded = Clan == null;
                    var clanResult = await GetClanServer(ct, Session, clanId, true);
                    ct.ThrowIfCancellationRequested();

                    // A second membership check, against the fetched clan, reuses the profile
                    // already loaded so it is not fetched again.
                    var status = await CheckIfIAmStillInClan(ct, clanResult.Clan, member);
                    ct.ThrowIfCancellationRequested();

                    if (status == ClanOperationResult.KickedFromTheClan)
                    {
                        return ClanOperationResult.KickedFromTheClan;
                    }

                    if (clanResult.Clan == null)
                    {
                        return ClanOperationResult.Failed;
                    }

                    // `GetClanServer` may already have set this same clan. `ResetClanServer`
                    // unsubscribes before subscribing, so the object still ends up with a single
                    // `Changed` listener.
                    ResetClanServer(clanResult.Clan);
                    result = ClanOperationResult.Success;
                    // Only a successful reload moves the throttle window; failed and kicked paths
                    // leave it as it was.
                    LastReloadClan = DateTime.UtcNow;
                    // The logged-in post goes out only when `Clan` was null before the fetch.
                    if (newClanLoaded)
                    {
                        await SendWallNotificationServer(ct, ClanNotifictionType.LoggedIn);
                        ct.ThrowIfCancellationRequested();
                    }

                    World.Synchronization.RequestSynchronization();
                }
                else
                {
                    // With no clan id anywhere, `Clan` is cleared and `Failed` is returned, since
                    // `result` is never set on this path.
                    ResetClanServer(null);
                }
            }
            catch (Exception e)
            {
                LogGeneric(e);
            }
            return result;
        }

        /// <summary>
        /// Creates the clan through `ClanService`, makes it the loaded clan, records its id in the
        /// profile and reloads alerts. `Success` is reported only when the new clan has an id.
        /// </summary>
        protected virtual async Task<ClanOperationResult> CreateClanServer(
            CancellationToken ct,
            string name,
            string category,
            string description,
            int clanMaxSize,
            ClanMembership membership,
            string avatarUrl = null,
            int? score = null,
            int? matchmakingScore = null,
            int? recommendationScore = null,
            string recommendationFilter = null,
            CustomProperties customParams = null)
        {
            var result = ClanOperationResult.Failed;

            try
            {
                var member = await Session.GetService<StorageService>().GetProfile().GetStandardProfile(ct);
                ct.ThrowIfCancellationRequested();

                if (!string.IsNullOrEmpty(member.Clan) && MaximumNumberOfClansPerUser <= 1)
                {
                    return ClanOperationResult.MaximumNumberOfClansAttained;
                }

                // `NextUInt` values above `int.MaxValue` wrap to negatives in the default
                // unchecked context. Exactly 2147483648 becomes `int.MinValue`, the "no score"
                // marker, so the loop draws again. The filter is set to the same fixed value that
                // `SearchClansServer` queries with.
                if (AutomaticRandomRecommendationScore)
                {
                    recommendationFilter = "a";
                    do
                    {
                        recommendationScore = (int)random.NextUInt();
                    } while (recommendationScore == int.MinValue);
                }

                var clan = await Session.GetService<ClanService>().CreateClan(
                    ct,
                    name,
                    ClanRankType,
                    category,
                    description,
                    clanMaxSize,
                    membership,
                    null,
                    null,
                    avatarUrl,
                    score == int.MinValue ? default(int?) : score,
                    matchmakingScore == int.MinValue ? default(int?) : matchmakingScore,
                    recommendationScore == int.MinValue ? default(int?) : recommendationScore,
                    recommendationFilter,
                    customParams);
                ct.ThrowIfCancellationRequested();

                // Setting `Clan` also retargets alerts; `ReloadAlerts` below then reloads the
                // alerts component with the new clan's group as target.
                ResetClanServer(clan);

                if (!string.IsNullOrEmpty(Clan?.Id))
                {
                    member.Clan = Clan.Id;
                    await member.Save(StorageApi.Operation.Index, ct);
                    ct.ThrowIfCancellationRequested();

                    await ReloadAlerts(ct);
                    ct.ThrowIfCancellationRequested();

                    result = ClanOperationResult.Success;
                }
            }
            catch (Exception e)
            {
                LogGeneric(e);
            }

            return result;
        }

        /// <summary>
        /// Updates the loaded clan in place through `Clan.UpdateClan`; `Clan` is not reassigned, so
        /// this path never raises `ClanReloaded`.
        /// </summary>
        protected virtual async Task<ClanOperationResult> UpdateClanServer(
            CancellationToken ct,
            string name = null,
            string category = "Clan",
            string description = null,
            int clanMaxSize = -1,
            ClanMembership membership = null,
            string avatarUrl = null,
            int? score = null,
            int? matchmakingScore = null,
            int? recommendationScore = null,
            string recommendationFilter = null,
            CustomProperties customParams = null)
        {
            var result = ClanOperationResult.Failed;

            if (Clan == null)
            {
                return ClanOperationResult.Failed;
            }

            try
            {
                // Same random draw as in `CreateClanServer`: any score from the caller is
                // replaced, and `int.MinValue` is never used.
                if (AutomaticRandomRecommendationScore)
                {
                    recommendationFilter = "a";
                    do
                    {
                        recommendationScore = (int)random.NextUInt();
                    } while (recommendationScore == int.MinValue);
                }

                int? newClanMaxSize;
                // For example, 20 is sent as 20, while 0 or -1 is sent as null.
                if (clanMaxSize > 0)
                {
                    newClanMaxSize = clanMaxSize;
                }
                else
                {
                    newClanMaxSize = null;
                }

                await Clan.UpdateClan(ct, name, category, description, newClanMaxSize, membership, avatarUrl,
                    score, matchmakingScore == int.MinValue ? default(int?) : matchmakingScore,
                    recommendationScore == int.MinValue ? default(int?) : recommendationScore,
                    recommendationFilter, customParams);
                ct.ThrowIfCancellationRequested();

                result = ClanOperationResult.Success;
            }
            catch (Exception e)
            {
                LogGeneric(e);
            }

            return result;
        }

        /// <summary>
        /// With `leaveAllGroups`, only the social-profile groups are left and the profile's clan
        /// field is not touched. Otherwise, the loaded clan is left and the profile's clan field is
        /// cleared and saved.
        /// </summary>
        protected virtual async Task<ClanOperationResult> LeaveClanServer(CancellationToken ct, bool leaveAllGroups)
        {
            var clanMustBeSetAsNull = false;
            var result = ClanOperationResult.Failed;
            try
            {
                if (leaveAllGroups)
                {
                    await Session.GetService<SocialProfileService>().LeaveAllGroups(ct, Session.Credential);
                    ct.ThrowIfCancellationRequested();
                }
                else
                {
                    if (Clan != null)
                    {
                        await Clan.LeaveClan(ct);
                        ct.ThrowIfCancellationRequested();
                    }

                    var member = await Session.GetService<StorageService>().GetProfile().GetStandardProfile(ct);
                    ct.ThrowIfCancellationRequested();
                    member.Clan = null;
                    await member.Save(StorageApi.Operation.Index, ct);
                    ct.ThrowIfCancellationRequested();
                }

                // Set once leaving has succeeded. The `finally` block then clears `Clan` even if
                // the alert reload or the notification below throws.
                clanMustBeSetAsNull = true;

                await ReloadAlerts(ct);
                result = ClanOperationResult.Success;

                // Notifications are sent before `finally` clears `Clan`, because they need the
                // clan that is being left.
                if (Clan != null)
                {
                    await LeaveClanSendNotificationServer(ct);
                }
            }
            catch (Exception e)
            {
                LogGeneric(e);
            }
            finally
            {
                if (clanMustBeSetAsNull)
                {
                    ResetClanServer(null);
                }
            }
            return result;
        }

        /// <summary>
        /// Sends nothing when `MemberCount` of the loaded clan object is 1 or less. Otherwise, it
        /// posts a chat notification if a `ChatComponent` exists, then a left-clan wall post.
        /// Errors are logged and not rethrown.
        /// </summary>
        protected virtual async Task LeaveClanSendNotificationServer(CancellationToken ct)
        {
            try
            {
                if (Clan.MemberCount > 1)
                {
                    var clanChat = GetComponent<ChatComponent>();
                    if (clanChat != null)
                    {
                        await clanChat.SendNotificationServer(ct, "clan.ClanMemberLeft", null);
                        ct.ThrowIfCancellationRequested();
                    }

                    await SendWallNotificationServer(ct, ClanNotifictionType.LeftClan);
                }
            }
            catch (Exception e)
            {
                LogGeneric(e);
            }
        }

        /// <summary>
        /// The join is done with a server session opened for the clan owner's credential. When the
        /// clan has no known owner, nothing is joined and `Failed` is returned.
        /// </summary>
        protected virtual async Task<ClanOperationResult> JoinClanServer(CancellationToken ct, string clanId)
        {
            var result = ClanOperationResult.Failed;
            try
            {
                var clanResult = await GetClanServer(ct, Session, clanId, false);
                ct.ThrowIfCancellationRequested();

                if (clanResult.Clan?.Owner != null)
                {
                    var itemSession = await World.Authentication.OpenSessionForUser(clanResult.Clan.Owner.Credential, null, null, World.Authentication.InitialScopesServer, ct);
                    ct.ThrowIfCancellationRequested();

                    var joinedClan = await Session.GetService<ClanService>().JoinClan(ct, clanId, ClanRankType, itemSession);
                    ct.ThrowIfCancellationRequested();

                    ResetClanServer(joinedClan);

                    // Profile update, alert reload, sync request and notifications happen only
                    // when the join produced a loaded clan.
                    if (Clan != null)
                    {
                        var member = await Session.GetService<StorageService>().GetProfile().GetStandardProfile(ct);
                        ct.ThrowIfCancellationRequested();

                        member.Clan = clan.Id;
                        await member.Save(ct);
                        ct.ThrowIfCancellationRequested();

                        await ReloadAlerts(ct);
                        ct.ThrowIfCancellationRequested();

                        World.Synchronization.RequestSynchronization();

                        // Not awaited; this method subscribes to or sends chat and wall
                        // notifications and returns at once.
                        JoinClanSendNotificationServer(ct);
                    }

                    result = ClanOperationResult.Success;
                }
            }
            catch (OnlineRequestFailedException e)
            {
                // A conflict status is answered by leaving all groups, and
                // `MaximumNumberOfMembersAttained` is returned. Other statuses of this exception
                // fall through to return `Failed` without being logged.
                if (e.Response?.StatusCode == HttpStatusCode.Conflict)
                {
                    await LeaveClanServer(ct, true);
                    return ClanOperationResult.MaximumNumberOfMembersAttained;
                }
            }
            catch (Exception e)
            {
                LogGeneric(e);
            }

            return result;
        }

        /// <summary>
        /// Chat is started asynchronously from `OnPropertyChanged`, so the room may not be
        /// listening yet. In that case, a one-shot handler sends the joined notification once the
        /// room is joined. The wall post is sent either way.
        /// </summary>
        protected virtual void JoinClanSendNotificationServer(CancellationToken ct)
        {
            try
            {
                var clanChat = GetComponent<ChatComponent>();
                if (clanChat != null)
                {
                    if (clanChat.ChatRoomState != ChatRoomState.Listening)
                    {
                        // Declared as null first so the lambda can refer to itself. It
                        // unsubscribes on its first call whatever the result, and sends the
                        // notification only on `Success`.
                        ChatComponent.ChatRoomJoinedHandler handler = null;
                        handler = (ChatComponent sender, ChatRoom room, ChatOperationResult res) =>
                        {
                            if (res == ChatOperationResult.Success)
                            {
                                clanChat.SendNotificationServer(ct, "clan.ClanMemberJoined", null).FireAndForgetTask();
                            }

                            clanChat.ChatRoomJoined -= handler;
                        };
                        clanChat.ChatRoomJoined += handler;
                    }
                    else
                    {
                        clanChat.SendNotificationServer(ct, "clan.ClanMemberJoined", null).FireAndForgetTask();
                    }
                }

                SendWallNotificationServer(ct, ClanNotifictionType.JoinedClan).FireAndForgetTask();
            }
            catch (Exception e)
            {
                LogGeneric(e);
            }
        }

        /// <summary>
        /// Uses the given session's `ClanService` for the fetch, but this component's
        /// `Session.FedId` for the membership test. Any failure is logged and returns
        /// `GetClanResult.Default`.
        /// </summary>
        protected virtual async Task<GetClanResult> GetClanServer(CancellationToken ct, Session session, string clanId, bool isMyClan)
        {
            var clanResult = GetClanResult.Default;
            try
            {
                var clan = await session.GetService<ClanService>().GetClan(ct, clanId, isMyClan, ClanRankType);

                // A clan that is not found tells of a kick only when it is the player's own clan.
                var status = clan == null && clanId != Clan?.Id ? ClanOperationResult.Success : await CheckIfIAmStillInClan(ct, clan);

                // A kick ends the call before the cancellation check, so the kicked result is
                // returned even for a cancelled token.
                if (status == ClanOperationResult.KickedFromTheClan)
                {
                    return new GetClanResult
                    {
                        Result = ClanOperationResult.KickedFromTheClan,
                    };
                }
                ct.ThrowIfCancellationRequested();

                // A clan that lists this player becomes the loaded clan; any other clan is only
                // cached.
                if (clan?.IsInClan(Session.FedId) == true)
                {
                    ResetClanServer(clan);
                }
                else if (clan != null)
                {
                    World.Clan?.Cache.AddOrReplace(clan);
                }

                clanResult = new GetClanResult
                {
                    Result = ClanOperationResult.Success,
                    Clan = clan
                };
            }
            catch (Exception e)
            {
                LogGeneric(e);
            }
            return clanResult;
        }

        /// <summary>
        /// Requires a loaded clan with an owner. The member is added using a session opened for the
        /// owner's credential; without an owner, `Failed` is returned.
        /// </summary>
        protected virtual async Task<ClanOperationResult> AddMemberServer(CancellationToken ct, Credential memberCredential)
        {
            var result = ClanOperationResult.Failed;
            try
            {
                if (Clan?.Owner != null)
                {
                    var itemSession = await World.Authentication.OpenSessionForUser(Clan.Owner.Credential, null, null, World.Authentication.InitialScopesServer, ct);
                    ct.ThrowIfCancellationRequested();

                    await Clan.AddMember(ct, memberCredential, itemSession);
                    ct.ThrowIfCancellationRequested();

                    result = ClanOperationResult.Success;
                }
            }
            catch (Exception e)
            {
                LogGeneric(e);
            }

            return result;
        }

        /// <summary>
        /// Deletes the member, then posts a kicked-member wall notification; an exception in either
        /// step is logged and returns `Failed`.
        /// </summary>
        protected virtual async Task<ClanOperationResult> KickMemberServer(CancellationToken ct, Credential memberCredential)
        {
            var result = ClanOperationResult.Failed;
            try
            {
                await Clan.DeleteMember(memberCredential, ct);
                ct.ThrowIfCancellationRequested();
                await SendWallNotificationServer(ct, ClanNotifictionType.KickedMember);
                ct.ThrowIfCancellationRequested();

                result = ClanOperationResult.Success;
            }
            catch (Exception e)
            {
                LogGeneric(e);
            }
            return result;
        }

        /// <summary>
        /// The notification defaults to `ClanMemberChanged`, with the changed member as receiver;
        /// passing null updates the fields without a post.
        /// </summary>
        protected virtual async Task<ClanOperationResult> UpdateMemberCustomFieldsServer(
            CancellationToken ct,
            ClanMember member,
            CustomProperties NewProperties,
            ClanNotifictionType? notification = ClanNotifictionType.ClanMemberChanged)
        {
            var result = ClanOperationResult.Failed;
            if (Clan == null || member == null)
            {
                return result;
            }

            try
            {
                await Clan.UpdateMemberCustomFields(member, NewProperties, ct);
                ct.ThrowIfCancellationRequested();
                if (notification != null)
                {
                    await SendWallNotificationServer(ct, notification.Value, member);
                    ct.ThrowIfCancellationRequested();
                }

                result = ClanOperationResult.Success;
            }
            catch(Exception e)
            {
                LogGeneric(e);
            }
            return result;
        }

        protected async Task<ClanOperationResult> UpdateClanScoreServer(CancellationToken ct, int score)
        {
            return await Task.FromResult(ClanOperationResult.Failed);
        }

        /// <summary>
        /// Adds per-member scores into the clan event `eventId` stored in the clan field
        /// `_clanEvents`. It then sets the clan's `score` field from the event. Both writes use the
        /// etag read with the value, so a concurrent write makes the request fail with a conflict.
        /// </summary>
        protected async Task<ClanOperationResult> UpdateClanMemeberScoreServer(
            CancellationToken ct,
            Dictionary<Credential, int> scores,
            string eventId,
            DateTime startDate,
            DateTime endDate)
        {
            if (scores == null || !scores.Any())
            {
                return ClanOperationResult.FailedBadParams;
            }

            // A throttled reload returns without changes and is ignored; the method carries on
            // with whatever `Clan` is loaded.
            await ReloadClanServer(ct, false);
            ct.ThrowIfCancellationRequested();

            if (Clan == null)
            {
                return ClanOperationResult.Failed;
            }

            var events = await Clan.GetField(ct, "_clanEvents", new List<ClanEvent>());
            ct.ThrowIfCancellationRequested();

            var remainingAttempts = 3;
            var eventsSaved = false;
            // Post-decrement allows three attempts, seen as 3, 2 and 1. A success breaks with 2, 1
            // or 0 left. Three conflicts leave -1, which is reported as `Failed` below.
            while (remainingAttempts-- > 0)
            {
                try
                {
                    var ev = events.Value.FirstOrDefault(x => x.EventId == eventId);
                    // Once the events are saved, a conflict on the score retries only the score.
                    if (!eventsSaved)
                    {
                        if (ev == null)
                        {
                            ev = new ClanEvent(eventId, startDate, endDate);
                            events.Value.Add(ev);
                            World.Synchronization.RequestSynchronization();
                        }
                        else
                        {
                            ev.StartDate = startDate;
                            ev.EndDate = endDate;
                        }

                        foreach (var s in scores)
                        {
                            ev.AddOrIncrement(s.Key, s.Value);
                        }

                        // The etag from the last read makes this write fail with a conflict if
                        // `_clanEvents` changed since; the catch then rereads the field and
                        // retries.
                        await Clan.SetField("_clanEvents", events.Value, ct, events.Etag);
                        ct.ThrowIfCancellationRequested();
                        eventsSaved = true;
                    }

                    // After a conflict on `score`, the events were reread, so `ev` now comes from
                    // the stored list, which already holds these increments.
                    var clanScore = await ComputeClanScoreServer(ct, ev);
                    ct.ThrowIfCancellationRequested();

                    var oldScore = await Clan.GetField(ct, "score", 0);

                    await Clan.SetField("score", clanScore, ct, oldScore.Etag);
                    ct.ThrowIfCancellationRequested();

                    break;
                }
                catch (OnlineRequestFailedException e)
                {
                    // Only conflicts are retried. Any other failed request is rethrown to the
                    // caller without logging, while other exceptions are logged and rethrown.
                    if (e.Response?.StatusCode != HttpStatusCode.Conflict)
                    {
                        throw;
                    }

                    events = await Clan.GetField(ct, "_clanEvents", new List<ClanEvent>());
                }
                catch (Exception e)
                {
                    LogGeneric(e);
                    throw;
                }
            }

            if (remainingAttempts < 0)
            {
                return ClanOperationResult.Failed;
            }

            // The score post is not awaited; `SendWallNotificationServer` swallows its own errors.
            SendWallNotificationServer(ct, ClanNotifictionType.ScoreUpdated).FireAndForgetTask();

            return ClanOperationResult.Success;
        }

        /// <summary>
        /// The default clan score is the sum of the event's values; a subclass can override it to
        /// weight or filter members.
        /// </summary>
        protected virtual async Task<int> ComputeClanScoreServer(CancellationToken ct, ClanEvent ev)
        {
            return await Task.FromResult(ev.Sum(x => x.Value));
        }

        /// <summary>
        /// Searches the clans of a category by keywords, recommendation score or matchmaking score.
        /// </summary>
        public virtual async Task<List<Clan>> SearchClansServer(CancellationToken ct, string category, string keywords = null, int recommendationScore = int.MinValue, int matchmakingScore = int.MinValue, int limit = 100)
        {
            var clans = new List<Clan>();

            // A null separator splits on white space, and empty entries are dropped. For example,
            // "  red   wolves " becomes "red wolves" when joined below.
            var keywordsArray = keywords?.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

            var recommendationFilter = "a";
            // With random scoring on, a given recommendation score only chooses that search
            // branch; the query then uses a freshly drawn score, never `int.MinValue`.
            if (AutomaticRandomRecommendationScore && recommendationScore != int.MinValue)
            {
                do
                {
                    recommendationScore = (int)random.NextUInt();
                } while (recommendationScore == int.MinValue);
            }

            // Only one filter is applied, in this order: keywords, then recommendation score, then
            // matchmaking score. With no filter at all, the whole category is listed.
            if (!string.IsNullOrWhiteSpace(keywords) || recommendationScore != int.MinValue || matchmakingScore != int.MinValue)
            {
                if (keywordsArray?.Length > 0)
                {
                    keywords = string.Join(" ", keywordsArray);
                    var list = await Session.GetService<ClanService>().SearchClanByKeywords(category, keywords, limit, 0, ct);
                    ct.ThrowIfCancellationRequested();
                    clans.AddRange(list);
                }
                else if (recommendationScore != int.MinValue)
                {
                    var list = await Session.GetService<ClanService>()
                        .SearchClansByRecommendationScore(ct, category, recommendationFilter, limit, recommendationScore);
                    ct.ThrowIfCancellationRequested();
                    clans.AddRange(list);
                }
                else if (matchmakingScore != int.MinValue)
                {
                    var list = await Session.GetService<ClanService>()
                        .SearchClansByMatchmakingScore(category, limit, matchmakingScore, ct);
                    ct.ThrowIfCancellationRequested();
                    clans.AddRange(list);
                }
            }
            else
            {
                var list = await Session.GetService<ClanService>().SearchClan(category, limit, 0, ct);
                ct.ThrowIfCancellationRequested();
                clans = list;
            }

            // Results are ordered by name with `string.CompareTo`, which is culture-sensitive.
            clans.Sort(delegate(Clan x, Clan y)
            {
                return x.Name.CompareTo(y.Name);
            });

            // Every search refreshes the world search cache that `SearchClans` reads for
            // unfiltered requests.
            World.Clan?.SearchCache.AddOrReplace(clans);
            return clans;
        }

        /// <summary>
        /// The chat room name is built from the clan's id and name, and its language comes from the
        /// standard profile. Without a `ChatComponent` or a profile, nothing starts.
        /// </summary>
        protected virtual async Task StartChatServer(CancellationToken ct)
        {
            if (Clan != null)
            {
                var clanChat = GetComponent<ChatComponent>();
                var storage = Session?.GetService<StorageService>();
                var profile = storage?.GetProfile();
                if (clanChat != null && profile != null)
                {
                    var clanLanguage = (await profile.GetStandardProfile(ct))?.Language;
                    clanChat.Init($"Clan__{Clan.Id}__{Clan.Name}", false, clanLanguage);
                    await clanChat.StartServer(ct);
                }
            }
        }

        /// <summary>
        /// Returns while a clan is loaded, so chat is killed only after `Clan` has become null,
        /// which is when `OnPropertyChanged` calls this.
        /// </summary>
        void StopChatServer()
        {
            if (Clan != null)
            {
                return;
            }

            GetComponent<ChatComponent>()?.KillServer();
        }

        /// <summary>
        /// Sets the new clan.
        /// Returns true if no clan was set before.
        /// </summary>
        /// <param name="clan">The clan to set, or null to clear it.</param>
        /// <returns>True if no clan was set before.</returns>
        bool ResetClanServer(Clan clan)
        {
            // The old clan is unsubscribed before the new one is subscribed, so reassigning the
            // same object keeps exactly one `Changed` listener. The new clan is cached before
            // `Clan` is set, so property-change handling already finds it in the cache.
            var result = true;

            if (Clan != null)
            {
                result = false;

                //detach listener
                Clan.Changed -= Clan_ChangedServer;
            }

            if (clan != null)
            {
                //attach listener
                clan.Changed += Clan_ChangedServer;

                World.Clan?.Cache.AddOrReplace(clan);
            }

            Clan = clan;
            return result;
        }

        /// <summary>
        /// Any change raised by the loaded clan object requests a synchronization.
        /// </summary>
        void Clan_ChangedServer(Clan sender)
        {
            World.Synchronization.RequestSynchronization();
        }
        #region ALERTS
        /// <summary>
        /// Targets are reset before subscribing, so alerts point at the current clan, or at
        /// nothing, from the start.
        /// </summary>
        void StartListenToAlertsServer()
        {
            try
            {
                ResetAlertTargets();

                var alerts = GetComponent<AlertsComponent>();
                if (alerts != null)
                {
                    alerts.NewAlert += Alerts_NewAlertServer;
                }
            }
            catch (OperationCanceledException)
            { /*can be safely ignored, component not initialized yet*/ }
        }

        /// <summary>
        /// Clears the targets and unsubscribes, undoing `StartListenToAlertsServer`.
        /// </summary>
        void StopListenToAlertsServer()
        {
            try
            {
                ResetAlertTargets();

                var alerts = GetComponent<AlertsComponent>();
                if (alerts != null)
                {
                    alerts.NewAlert -= Alerts_NewAlertServer;
                }
            }
            catch (OperationCanceledException)
            { /*can be safely ignored, component not initialized yet*/ }
        }

        /// <summary>
        /// Only wall-post alerts are passed on, and without awaiting, so the alerts event is not
        /// held up by network calls.
        /// </summary>
        void Alerts_NewAlertServer(object sender, Alert e)
        {
            if (e.Type == WallAlertType.WallPost)
            {
                CheckIfClanNeedsReloadServer(CancellationToken, e.Type).FireAndForgetTask();
            }
        }

        /// <summary>
        /// Looks at the first post returned for the clan's recent alerts. Posts that this player
        /// triggered are ignored. A post of a clan-changing type triggers a reload, forced when the
        /// post names this player as receiver, and is then handed to `AlertReceived`.
        /// </summary>
        async Task CheckIfClanNeedsReloadServer(CancellationToken ct, string alertType)
        {
            try
            {
                // Proceeds only if `WallAlertType.WallPost` equals this literal, since the caller
                // passes that value.
                if (alertType != "wall_post")
                {
                    return;
                }

                if (!ShouldReloadClanOnAlertServer)
                {
                    return;
                }

                if (Clan == null)
                {
                    return;
                }

                var clanPosts = await Clan.GetLastAlerts(ct);
                ct.ThrowIfCancellationRequested();

                var post = clanPosts.FirstOrDefault();

                if (post == null || post.ExtraFields == null)
                {
                    return;
                }

                if (post.ExtraFields?.TriggeredBy?.FedId == Session?.FedId)
                {
                    return;
                }

                var isPostTargetedToMe = post.ExtraFields?.Receiver?.FedId == Session.FedId;

                // Logins and logouts sit inside this range in the enum but change nothing to reload.
                if (post.ExtraFields.Type >= ClanNotifictionType.JoinedClan &&
                    post.ExtraFields.Type <= ClanNotifictionType.ScoreUpdated &&
                    post.ExtraFields.Type != ClanNotifictionType.LoggedIn && post.ExtraFields.Type != ClanNotifictionType.LoggedOut)
                {
                    // The reload is not awaited, so `AlertReceived` runs before the reload
                    // finishes.
                    ReloadClanServer(ct, isPostTargetedToMe).FireAndForgetTask();
                    AlertReceived(post);
                }
            }
            catch (Exception e)
            {
                LogGeneric(e);
            }
        }

        /// <summary>
        /// Override hook for the clan wall posts that triggered a reload; the base does nothing.
        /// </summary>
        protected virtual void AlertReceived(ClanWallPost wall)
        {
            // nothing to do
        }

        /// <summary>
        /// No-op when there is no `AlertsComponent`.
        /// </summary>
        async Task ReloadAlerts(CancellationToken ct)
        {
            var alertsComponent = GetComponent<AlertsComponent>();
            if (alertsComponent != null)
            {
                await alertsComponent.Reload(ct);
            }
        }

        /// <summary>
        /// Leaves the target list empty when no clan is loaded; otherwise it holds the one group
        /// credential built from the clan id.
        /// </summary>
        void ResetAlertTargets()
        {
            var alertsComponent = GetComponent<AlertsComponent>();
            if (alertsComponent != null)
            {
                alertsComponent.Targets.Clear();
                if (Clan != null)
                {
                    var clanCredential = new Credential(CredentialType.group, Clan.Id);
                    alertsComponent.Targets.Add(clanCredential);
                }
            }
        }
        #endregion

        /// <summary>
        /// Does nothing without a loaded clan. All exceptions are swallowed without logging, so a
        /// notification never fails the operation that sends it.
        /// </summary>
        async Task SendWallNotificationServer(CancellationToken ct, ClanNotifictionType type, ClanMember receiver = null)
        {
            try
            {
                if (Clan != null)
                {
                    await Clan.SendNotification(ct, type, receiver);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Checks whether the user is still a member of the clan; when not, clears the clan from the profile.
        /// </summary>
        private async Task<ClanOperationResult> CheckIfIAmStillInClan(
            CancellationToken ct,
            Clan clan,
            StandardProfile profile = null)
        {
            // The kick case is either of two conditions. In the first, the fetched clan is null
            // while a loaded clan has an id. In the second, the fetched clan has the loaded clan's
            // id and `IsInClan` is not true for this credential. A fetched clan with a different
            // id always gives `Success`.
            var clanIdNowIsDifferent = clan != null && clan.Id == Clan?.Id;
            var iAmInMyClan = clan == null && !string.IsNullOrEmpty(Clan?.Id);
            if (iAmInMyClan || (clanIdNowIsDifferent && clan?.IsInClan(Session.Credential) != true))
            {
                //oppps.... Kicked?
                if (profile == null)
                {
                    profile = await Session.GetService<StorageService>()?.GetProfile()?.GetStandardProfile(ct);
                }

                ct.ThrowIfCancellationRequested();
                // The profile's clan field is emptied and saved before `Clan` is cleared, so the
                // next reload does not find the old id in the profile.
                profile.Clan = "";
                await profile.Save(ct);
                ct.ThrowIfCancellationRequested();

                ResetClanServer(null);
                return ClanOperationResult.KickedFromTheClan;
            }

            return ClanOperationResult.Success;
        }
        #endregion
    }
}
