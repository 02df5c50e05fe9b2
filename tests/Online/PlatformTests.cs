/*
 * Runs the wider platform services through signed-in Sessions against a StandIn server. The
 * services covered are clans, chat rooms and channels, the profanity list, social profiles and
 * connections, events, walls, messaging and alerts. It also covers assets and coupons, the remote
 * configuration, matchmaking, the game portal, game stats and the ban tool. Where a test needs
 * data that no client call can create, it writes that data straight into the server's Assets,
 * Configs, Social.Events and BanTool objects, or sets a Route. Streams started with StartListening
 * are polled by Until. Until retries a condition that throws InvalidOperationException while the
 * listening thread changes a collection. ClanOfOwner gives the rule tests a clan owned by one user
 * plus a second signed-in user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ixtarex.OnlinePlatform;
using Xunit;

namespace Ixtarex.Tests.Online
{
    /// <summary>
    /// Clan calls take this enum as a type to describe the ranks of clan members.
    /// </summary>
    public enum ClanRank { Leader, Member }

    [Collection("federation stand-in")]
    public class PlatformJobTests
    {
        /// <summary>
        /// The source is never cancelled, so the token never fires, but it is still a real token
        /// rather than CancellationToken.None.
        /// </summary>
        static readonly CancellationToken Ct = new CancellationTokenSource().Token;

        [Fact]
        public async Task O4_ClansAreMadeJoinedSearchedAndConfigured()
        {
            using var standIn = new StandIn();
            var ann = await standIn.SignIn("ann");
            var ben = await standIn.SignIn("ben");
            var cat = await standIn.SignIn("cat");
            var clans = ann.GetService<ClanService>();
            // Wolves is open, holds up to 10 members, and starts with score 50, matchmaking score
            // 100, recommendation score 7 and the filter "eu". Hares needs the owner's approval
            // and has matchmaking score 20.
            var clan = await clans.CreateClan(Ct, "Wolves", typeof(ClanRank), "Clan", "grey wolves of the north", 10, ClanMembership.Open,
                score: 50, matchmakingScore: 100, recommendationScore: 7, recommendationFilter: "eu");
            await clans.CreateClan(Ct, "Hares", typeof(ClanRank), "Clan", "quick", 10, ClanMembership.OwnerApproved, matchmakingScore: 20);

            // Wolves is open, so ben is in it at once. Owners then counts two entries.
            var joined = await ben.GetService<ClanService>().JoinClan(Ct, clan.Id, typeof(ClanRank), ann);
            Assert.True(joined.IsInClan(ben.Credential));
            Assert.Equal(2, joined.Owners.Count);
            Assert.Equal("ben", (await clans.GetMemberOfClan(clan.Id, ben.Credential, Ct)).Name);
            await ben.GetService<ClanService>().LeaveClan(clan.Id, Ct);

            var hares = (await clans.SearchClanByKeywords("Clan", "quick", ct: Ct)).Single();
            // Hares needs approval, so JoinClan returns null and leaves a pending request for ann.
            // Accepting that request is what puts cat in the clan.
            Assert.Null(await cat.GetService<ClanService>().JoinClan(Ct, hares.Id, typeof(ClanRank), ann));
            var request = (await ann.GetService<SocialService>().GetPendingRequests(ct: Ct)).Single();
            Assert.Equal(hares.Id, request.Clan.Id);
            await ann.GetService<SocialService>().MakeChoiceOnPendingRequest(SocialApi.RequestOperation.accept, request.Id, Ct);
            Assert.True((await clans.GetClan(Ct, hares.Id, false, typeof(ClanRank))).IsInClan(cat.Credential));

            // AddMember and DeleteMember update this clan object right away, without fetching the
            // clan again.
            await clan.AddMember(Ct, cat.Credential, ann);
            Assert.True(clan.IsInClan(cat.Credential));
            await clan.DeleteMember(cat.Credential, Ct);
            Assert.False(clan.IsInClan(cat.Credential));

            await clan.UpdateClan(Ct, description: "grey wolves of the south");
            await clan.IncrementField("score", 5, Ct);
            // currency has not been set before, so decrementing it by 2 gives -2.
            await clan.DecrementField("currency", 2, Ct);
            Assert.Equal(-2, clan.Currency);
            Assert.Equal("grey wolves of the south", clan.Description);

            // The keyword search returns both clans in the order they were made.
            Assert.Equal(new[] { "Wolves", "Hares" }, (await clans.SearchClan("Clan", ct: Ct)).Select(c => c.Name));
            // The matchmaking range 1 to 30 takes in Hares at 20 but not Wolves at 100.
            Assert.Equal("Hares", (await clans.SearchClansByMatchmakingScore("Clan", 1, 30, Ct)).Single().Name);
            // Wolves is the only clan made with the recommendation filter "eu".
            Assert.Equal("Wolves", (await clans.SearchClansByRecommendationScore(Ct, "Clan", "eu", 5, 6)).Single().Name);

            await clan.UpdateConfiguration(Ct, new JObject { ["max_clans"] = 3 });
            Assert.Equal(3, (int)(await clan.GetConfiguration(Ct))["max_clans"]);
        }

        /// <summary>Waits until a condition holds (a stream delivers asynchronously).</summary>
        internal static async Task Until(Func<bool> condition)
        {
            // Tries at most 100 times, 50 ms apart, which is about 5 seconds.
            for (int i = 0; i < 100 && !Holds(condition); i++)
                await Task.Delay(50);
            // The condition is checked one last time outside Holds, so a timeout fails the test
            // with either false or the real exception.
            Assert.True(condition());
        }

        // The listening thread may add to a collection the condition reads; that read is retried.
        static bool Holds(Func<bool> condition)
        {
            // An InvalidOperationException, such as one from a collection changed while it is
            // enumerated, counts as not holding yet.
            try { return condition(); }
            catch (InvalidOperationException) { return false; }
        }

        [Fact]
        public async Task O5_TwoUsersChatInARoomAndWordsAreFiltered()
        {
            using var standIn = new StandIn();
            var ann = await standIn.SignIn("ann");
            var ben = await standIn.SignIn("ben");
            // Both users join the same "lobby" room, and each listening task runs until its stream
            // ends.
            var annRoom = await ann.GetService<ChatService>().SubscribeToRoom("lobby", "en");
            var benRoom = await ben.GetService<ChatService>().SubscribeToRoom("lobby", "en");
            var annListening = annRoom.StartListening(Ct);
            var benListening = benRoom.StartListening(Ct);

            await annRoom.SendMessage(new ChatUser { Nickname = "ann" }, "hello ben", null, Ct);
            // The received message must carry ann's nickname and her credential as the sender.
            await Until(() => benRoom.ChatMessages.Any(m => m.Message == "hello ben" && m.Sender.Nickname == "ann" && (string)m.Sender.Credential == (string)ann.Credential));
            await benRoom.SendMessage(new ChatUser { Nickname = "ben" }, "hi ann", null, Ct);
            await Until(() => annRoom.ChatMessages.Any(m => m.Message == "hi ann"));
            Assert.Equal(2, annRoom.CurrentNumberOfMembers);

            await annRoom.ListUsers(0, 10, Ct);
            await annRoom.ReportUser(new ChatUser { Nickname = "ann", Credential = ann.Credential }, new ChatUser { Nickname = "ben", Credential = ben.Credential }, ReportType.Spamming, "floods the room", Ct);
            // The report goes to the server's chat report address, which StandIn points at itself.
            Assert.Equal("floods the room", (string)standIn.Server.Chat.Reports.Single()["report_description"]);
            // Kicking ben ends his listening task with DisconnectedReplacedConnection. While the
            // 60-second kick lasts, his new subscribe returns null.
            await annRoom.KickUser(ben.Credential, "spam", 60, Ct);
            Assert.Equal(ChatRoomState.DisconnectedReplacedConnection, await benListening);
            Assert.Null(await ben.GetService<ChatService>().SubscribeToRoom("lobby", "en"));
            // StopListening ends ann's own stream with Idle.
            annRoom.StopListening();
            Assert.Equal(ChatRoomState.Idle, await annListening);

            var words = ann.GetService<ProfanityService>();
            await words.AddWord("darn", "en", true, Ct);
            Assert.NotNull(await words.ShowWords(Ct));
            var filtered = await words.FilterMessage("en", "darn this lag", Ct);
            Assert.True(filtered.HasBadWords);
            // The listed word is replaced by one asterisk per letter: "darn" becomes "****".
            Assert.Equal("**** this lag", filtered.CensoredMessage);
            await words.RemoveWord("darn", "en", Ct);
            // Once the word is removed, the same text comes back unchanged.
            Assert.Equal("darn this lag", (await words.FilterMessage("en", "darn this lag", Ct)).CensoredMessage);
        }

        [Fact]
        public async Task O6_ProfilesFriendsEventsAndWalls()
        {
            using var standIn = new StandIn();
            var ann = await standIn.SignIn("ann");
            var ben = await standIn.SignIn("ben");
            await ann.GetService<SocialProfileService>().UpdateSocialProfile(Ct, "Ann A.", "en", "CA");
            await ann.GetService<SocialProfileService>().UpdateStatusLine(Ct, "hunting");
            Assert.Equal("Ann A.", (await ben.GetService<SocialProfileService>().GetSocialProfile(Ct, ann.Credential)).Name);

            // requiredApproval is not set to false here, so the request waits as pending until ben
            // accepts it.
            await ann.Federation.SendRequest(SocialApi.GetAddConnectionRequest(ann, ben.Credential), Ct);
            Assert.Single(await ann.GetService<SocialService>().GetSentPendingRequests(ct: Ct));
            var request = (await ben.GetService<SocialService>().GetPendingRequests(ct: Ct)).Single();
            Assert.Equal("Ann A.", request.Requester.Name);
            await ben.GetService<SocialService>().MakeChoiceOnPendingRequest(SocialApi.RequestOperation.accept, request.Id, Ct);
            var friend = (await ann.GetService<SocialService>().ListConnections(ct: Ct)).Single();
            Assert.Equal((string)ben.Credential, (string)friend.Credential);

            // The event is written straight into the server. It holds two award ranges by rank:
            // rank 1 gets gold, and ranks 2 to 10 get silver.
            standIn.Server.Social.Events["spring"] = JObject.Parse(@"{""name"":""Spring cup"",""start_date"":""2026-03-01T00:00:00Z"",""end_date"":""2026-03-31T00:00:00Z"",
                ""tournament"":{""leaderboard"":{""name"":""spring"",""order"":""desc""},""type"":""award_by_rank"",
                ""awards"":[{""rank_interval"":[1,1],""gifts"":[{""name"":""gold"",""value"":10}]},{""rank_interval"":[2,10],""gifts"":[{""name"":""silver"",""value"":5}]}]}}");
            await ann.GetService<LeaderboardService>().GetLeaderboard("spring").PostScore(90, "ann");
            // ben's 70 is below ann's 90, so ben is rank 2. That falls in the second range, which
            // is why his reward is silver.
            await ben.GetService<LeaderboardService>().GetLeaderboard("spring").PostScore(70, "ben");
            var spring = await ben.GetService<SocialService>().GetEvent("spring", "en", Ct);
            Assert.Equal("Spring cup", spring.Name);
            // Each award range becomes one leaderboard reward, so there are 2.
            Assert.Equal(2, spring.LeaderboardRewards.Count);
            Assert.Equal("silver", (string)(await ben.GetService<SocialService>().GetEventRewards("spring", Ct))["gifts"][0]["name"]);

            await ann.GetService<WallService>().PostOnWall(Ct, WallObjectType.Accounts, ben.Credential, "well played", "en", WallActivityType.UserPost);
            var post = (await ben.GetService<WallService>().ViewWall(Ct, WallObjectType.Accounts, ben.Credential)).Single();
            Assert.Equal("well played", post.Message);
            // The wall post's sender nickname is the name ann set in her social profile.
            Assert.Equal("Ann A.", post.Sender.Nickname);
        }

        [Fact]
        public async Task O7_MessagesAndGiftsArriveAndAlertsReachTheListener()
        {
            using var standIn = new StandIn();
            var ann = await standIn.SignIn("ann");
            var ben = await standIn.SignIn("ben");
            var listening = new TaskCompletionSource();
            // The test waits for the first GET on alerts so the messages are posted only after
            // ben's alert poll is open.
            standIn.Server.Answered += call => { if (call.Path[0] == "alerts" && call.Method == "GET") listening.TrySetResult(); };
            var alerts = ben.GetService<AlertService>().GetAlert();
            // The handler runs on the listening thread, and the BlockingCollection lets the test
            // wait for each alert with a timeout.
            var received = new System.Collections.Concurrent.BlockingCollection<Alert>();
            alerts.AlertReceived += (sender, alert) => received.Add(alert);
            alerts.StartListening();
            await listening.Task.WaitAsync(TimeSpan.FromSeconds(10));

            var inbox = ann.GetService<MessagingService>().GetMessaging("inbox");
            // alertKairos: true makes this message raise an alert whose Transport is the "inbox"
            // messaging box.
            await inbox.PostMessage(ben.Credential, "see you tonight", alertKairos: true, ct: Ct);
            // The gift's value is given as the text "5" and is read back as the number 5 below.
            await inbox.PostMessage(ben.Credential, @"{""message"":""for you"",""gifts"":[{""name"":""gold"",""value"":""5""}]}", isGift: true, ct: Ct);
            Assert.True(received.TryTake(out var alertReceived, TimeSpan.FromSeconds(10)));
            Assert.Equal("inbox", Assert.IsType<MessageAlert>(alertReceived).Transport);
            // An alert posted to a player, its type sent as its name.
            await ann.Federation.SendRequest(AlertsApi.PostAlert(ann, ben.Credential, new Alert(new JObject { ["type"] = "wall_post" })), Ct);
            Assert.True(received.TryTake(out var posted, TimeSpan.FromSeconds(10)));
            Assert.Equal(AlertType.WallPost, posted.Type);

            var benInbox = ben.GetService<MessagingService>().GetMessaging("inbox");
            // Messages come back in the order they were posted, and the gift is parsed as a
            // GiftData.
            var messages = (await benInbox.RetrieveMessages(Ct)).Messages;
            Assert.Equal("see you tonight", messages[0].Message);
            Assert.Equal((string)ann.Credential, messages[0].From);
            var gift = Assert.IsType<Messaging.GiftData>(messages[1]);
            Assert.Equal("for you", gift.Message);
            Assert.Equal(("gold", 5), (gift.Gifts[0].Item, gift.Gifts[0].Quantity));
            // After the first message is deleted, only the gift is left.
            await benInbox.DeleteMessages(Ct, new[] { messages[0].Id });
            Assert.Equal(gift.Id, (await benInbox.RetrieveMessages(Ct)).Messages.Single().Id);
            Assert.True(await benInbox.RegisterDevice("device-token", Ct));
            await alerts.StopListening(Ct);
        }

        [Fact]
        public async Task O8_AssetsCouponsAndTheRemoteConfiguration()
        {
            using var standIn = new StandIn();
            // The asset holds the 11 bytes of {"count":3}, which is the size the metadata reports
            // below.
            standIn.Server.Assets.Put(StandIn.ClientId, "levels.json", System.Text.Encoding.UTF8.GetBytes(@"{""count"":3}"));
            standIn.Server.Assets.PutCoupon(StandIn.ClientId, "SPRING", new JObject { ["gems"] = 5 });
            standIn.Server.Configs.Configuration = JObject.Parse(@"{""tags"":[""vip"",""eu""],""game"":{""13yolimitationpopup"":{""enabled"":true}},""ads"":{""priority_map"":""a,b""}}");
            var ann = await standIn.SignIn("ann");
            var assets = ann.GetService<AssetsService>();

            Assert.Equal(3, (int)(await assets.GetJsonAsset("levels.json", Ct))["count"]);
            var metadata = JObject.Parse(await assets.GetAssetMetadata("levels.json", null, Ct));
            Assert.Equal(11, (int)metadata["size"]);
            // Asking for the md5 field on its own gives the same value as in the full metadata.
            Assert.Equal((string)metadata["md5"], (string)JObject.Parse(await assets.GetAssetMetadata("levels.json", "md5", Ct))["md5"]);
            Assert.EndsWith("levels.json", await assets.GetAssetUrl("levels.json", Ct));

            // Redeeming returns the coupon's JSON payload as bytes. A second redeem of the same
            // code fails with HTTP 409 Conflict.
            Assert.Equal(5, (int)JObject.Parse(System.Text.Encoding.UTF8.GetString(await assets.RedeemCoupon("SPRING", Ct)))["gems"]);
            var again = await Assert.ThrowsAsync<OnlineRequestFailedException>(() => assets.RedeemCoupon("SPRING", Ct));
            Assert.Equal(System.Net.HttpStatusCode.Conflict, again.Response?.StatusCode);

            // The reader takes the tags, the enabled flag of the popup entry under "game", and the
            // priority map under "ads" from the configuration set above.
            var crm = (await ann.GetService<CrmService>().GetCRM().GetStandardConfiguration(Ct)).GetReader();
            Assert.Equal(new[] { "vip", "eu" }, crm.Tags);
            Assert.True(crm.HasLimitationPopup);
            Assert.Equal("a,b", crm.PriorityOrderMap);
        }

        [Fact]
        public async Task O9_RoomsPortalGameStatsAndTheBanTool()
        {
            using var standIn = new StandIn();
            var ann = await standIn.SignIn("ann");
            var ben = await standIn.SignIn("ben");
            // QuickLaunch puts both users into the same "duel" room, which then has 2 members.
            var room = await ann.GetService<MatchmakerService>().QuickLaunch("duel", Ct);
            var same = await ben.GetService<MatchmakerService>().QuickLaunch("duel", Ct);
            Assert.Equal(room.Id, same.Id);
            Assert.Equal(2, same.Members.Count);
            var dunes = new Dictionary<string, object> { ["map"] = "dunes" };
            var arena = await ann.GetService<MatchmakerService>().Automatch("arena", "ranked", new RoomUser(ann.Credential, name: "ann"), filters: dunes, ct: Ct);
            Assert.Equal(arena.Id, (await ben.GetService<MatchmakerService>().FindRooms("arena", dunes, 10, Ct)).Single().Id);
            // Only a room whose filters match is found: "dunes" matches, "swamp" does not.
            Assert.Empty(await ben.GetService<MatchmakerService>().FindRooms("arena", new Dictionary<string, object> { ["map"] = "swamp" }, 10, Ct));
            // An already-cancelled token ends the call with OperationCanceledException or a type
            // derived from it.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ben.GetService<MatchmakerService>().FindRooms("arena", dunes, 10, new CancellationToken(true)));

            // The portal's answer repeats the request name and the caller's fed id username.
            var portal = await ann.GetService<GamePortalService>().SendRequest("getTime", new RequestParameters { ["zone"] = "utc" }, Ct);
            Assert.Equal("getTime", (string)portal.Token["request"]);
            Assert.Equal(ann.FedId.Username, (string)portal.Token["fed_id"]);

            await ann.Federation.SendRequest(GameStatsApi.AddUserEvent(ann, "combat", new[] { "kills", "deaths" }, new[] { 3, 1 }), Ct);
            await ann.Federation.SendRequest(GameStatsApi.AddUserEvent(ann, "combat", new[] { "kills" }, new[] { 2 }), Ct);
            // kills is summed over both events, 3 + 2 = 5. deaths is left out because only kills
            // is asked for.
            var stats = (await ann.JsonRequest(GameStatsApi.GetGameStats(ann, "combat", new[] { "kills" }), Ct)).Token["stats"];
            Assert.Equal(@"{""kills"":5}", stats.ToString(Newtonsoft.Json.Formatting.None));
            var byTime = (await ann.JsonRequest(GameStatsApi.GetGameStatsByTime(ann, "combat", null, 0, 1), Ct)).Token["stats"];
            Assert.Empty(byTime);

            // The operator login, the reason and the custom message asset are written straight
            // into the server before the ban tool is used.
            standIn.Server.BanTool.Operators["moderator"] = "pass";
            standIn.Server.BanTool.Reasons.Add("Chat moderation");
            standIn.Server.Assets.Put(StandIn.ClientId, "ban_tool_custom_messages", System.Text.Encoding.UTF8.GetBytes(@"{""permission_removal_text"":{""en"":""Your account is disabled""}}"));
            var banTool = ann.GetService<BanToolService>();
            banTool.BanToolCredential = "moderator";
            banTool.BanToolPassword = "pass";
            Assert.Contains("disable_account", await banTool.RetrieveActions(Ct));
            Assert.Contains("ban_tool_custom_messages", await banTool.RetrieveAssets(Ct));
            Assert.Contains("Chat moderation", await banTool.RetrieveReasons(Ct));
            // A GameBan on ben's anonymous credential makes his next sign-in fail with the text
            // from the custom message asset, and it records a campaign under "speed hack".
            await banTool.ApplyActions(Ct, new List<SuspiciousUser> { new SuspiciousUser { Anonymous = ben.Credential, ClientId = StandIn.ClientId } },
                new List<AntiCheatSanctionType> { AntiCheatSanctionType.GameBan }, "speed hack");
            Assert.Contains("speed hack", await banTool.RetrieveCampaigns(Ct, 1));
            var banned = await Assert.ThrowsAsync<UserBannedException>(() => standIn.SignIn("ben"));
            Assert.Equal("Your account is disabled", banned.BanInfo.GetLocalizedMessage("en"));
        }
    }

    [Collection("federation stand-in")]
    public class PlatformRuleTests
    {
        static readonly CancellationToken Ct = new CancellationTokenSource().Token;

        /// <summary>
        /// ann owns the open clan Wolves with score 50; ben is signed in but not a member.
        /// </summary>
        static async Task<(Session Owner, Session Other, Clan Clan)> ClanOfOwner(StandIn standIn)
        {
            var owner = await standIn.SignIn("ann");
            var other = await standIn.SignIn("ben");
            var clan = await owner.GetService<ClanService>().CreateClan(Ct, "Wolves", typeof(ClanRank), "Clan", "grey", 10, ClanMembership.Open, score: 50);
            return (owner, other, clan);
        }

        [Fact]
        public async Task ClanUpdatesKeepTheScoreAndFieldsSetTheirProperty()
        {
            using var standIn = new StandIn();
            var (owner, other, clan) = await ClanOfOwner(standIn);
            var seen = await other.GetService<ClanService>().GetClan(Ct, clan.Id, false, typeof(ClanRank));

            // Updating only the description keeps the local score at 50.
            await clan.UpdateClan(Ct, description: "grey wolves");
            Assert.Equal(50, clan.Score);

            // GetField on another user's copy of the clan loads the field and sets its Description
            // property.
            await seen.GetField<string>(Ct, "Description", null);
            Assert.Equal("grey wolves", seen.Description);
        }

        [Fact]
        public async Task LeavingAllClansKeepsTheStoredClanWhenTheSocialProfileIsNotRead()
        {
            using var standIn = new StandIn();
            var (owner, other, clan) = await ClanOfOwner(standIn);
            // ben joins the clan, and his standard profile is then given the clan id through a
            // Merge save.
            await other.GetService<ClanService>().JoinClan(Ct, clan.Id, typeof(ClanRank), owner);
            var member = await other.GetService<StorageService>().GetProfile().GetStandardProfile(Ct);
            member.Clan = clan.Id;
            await member.Save(StorageApi.Operation.Merge, Ct);
            lock (standIn.Server)
                standIn.Server.Route(call => call.Error(500, "social service down"), "accounts");

            await Assert.ThrowsAsync<OnlineRequestFailedException>(() => other.GetService<SocialProfileService>().LeaveAllGroups(Ct, other.Credential));
            // LeaveAllGroups fails before it changes anything: the stored clan field, returned as
            // JSON text with quotes, still holds the id, and ben is still a member.
            Assert.Equal($"\"{clan.Id}\"", await other.GetService<StorageService>().GetProfileField("clan", Ct));
            Assert.True((await owner.GetService<ClanService>().GetClan(Ct, clan.Id, false, typeof(ClanRank))).IsInClan(other.Credential));
        }

        [Fact]
        public async Task ANonMemberIsNotFoundAndCanStillNotifyTheClan()
        {
            using var standIn = new StandIn();
            var (owner, other, clan) = await ClanOfOwner(standIn);
            var seen = await other.GetService<ClanService>().GetClan(Ct, clan.Id, false, typeof(ClanRank));
            // ben is not a member, so GetMember returns null for him.
            Assert.Null(seen.GetMember(other.Credential));

            // Even so, a non-member's notification reaches the clan's alerts as one post with type
            // ScoreUpdated.
            await seen.SendNotification(Ct, ClanNotifictionType.ScoreUpdated, seen.GetMember(owner.Credential));
            var post = (await clan.GetLastAlerts(Ct)).Single();
            Assert.Equal(ClanNotifictionType.ScoreUpdated, post.ExtraFields.Type);
        }

        [Fact]
        public async Task ChatMessagesSentInTheSameSecondAllArriveInTheirOrder()
        {
            using var standIn = new StandIn();
            var ann = await standIn.SignIn("ann");
            var room = await ann.GetService<ChatService>().SubscribeToChannel("news", "en");
            var listening = room.StartListening(Ct);
            // Five messages are sent one after another into a channel, fast enough that they can
            // share a timestamp.
            for (int i = 0; i < 5; i++)
                await room.SendMessage(new ChatUser { Nickname = "ann" }, "line " + i, null, Ct);
            await PlatformJobTests.Until(() => room.ChatMessages.Count() == 5);
            // All five must arrive, in the order they were sent.
            Assert.Equal(Enumerable.Range(0, 5).Select(i => "line " + i), room.ChatMessages.Select(m => m.Message));
            room.StopListening();
            await listening;
        }

        [Fact]
        public async Task AChangedConfigurationIsReloadedAndAnUnchangedOneKept()
        {
            using var standIn = new StandIn();
            standIn.Server.Configs.Configuration = JObject.Parse(@"{""tags"":[""old""]}");
            var crm = (await standIn.SignIn("ann")).GetService<CrmService>().GetCRM();
            // The first call loads the configuration with the "old" tags.
            await crm.GetStandardConfiguration(Ct);

            // Passing true loads again, and the reader shows whatever the server holds at that
            // moment: first the same "old" tags, then the "new" ones.
            Assert.Equal(new[] { "old" }, (await crm.GetStandardConfiguration(true, Ct)).GetReader().Tags);
            standIn.Server.Configs.Configuration = JObject.Parse(@"{""tags"":[""new""]}");
            Assert.Equal(new[] { "new" }, (await crm.GetStandardConfiguration(true, Ct)).GetReader().Tags);
        }

        [Fact]
        public async Task MessageDatesDoNotDependOnTheMachineCulture()
        {
            using var standIn = new StandIn();
            var ann = await standIn.SignIn("ann");
            var inbox = ann.GetService<MessagingService>().GetMessaging("inbox");
            await inbox.PostMessage(ann.Credential, "note to self", ct: Ct);
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                // th-TH uses the Thai Buddhist calendar by default, whose years are 543 ahead. The
                // year check below fails if the date text is parsed with that calendar.
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
                var message = (await inbox.RetrieveMessages(Ct)).Messages.Single();
                Assert.Equal(DateTime.UtcNow.Year, message.CreationDate.Year);
            }
            finally
            {
                // The culture is put back in finally so later code does not run under th-TH.
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public async Task BanToolCredentialsGoOnlyWithBanToolRequests()
        {
            using var standIn = new StandIn();
            standIn.Server.BanTool.Operators["moderator"] = "pass";
            var ann = await standIn.SignIn("ann");
            var banTool = ann.GetService<BanToolService>();
            banTool.BanToolCredential = "moderator";
            banTool.BanToolPassword = "pass";
            // A ban tool call is made first, with the ban tool login set on the service.
            await banTool.RetrieveActions(Ct);

            var authorizations = new List<string>();
            // Only requests answered after this handler is added are recorded. Each records its
            // Authorization header, or null if there is none.
            standIn.Server.Answered += call => { lock (authorizations) authorizations.Add(call.Headers.TryGetValue("Authorization", out var value) ? value : null); };
            await ann.GetService<SocialProfileService>().GetSocialProfile(Ct, ann.Credential);
            lock (authorizations)
                Assert.All(authorizations, Assert.Null);
        }
    }
}
