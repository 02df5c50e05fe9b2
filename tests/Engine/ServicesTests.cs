/*
 * Integration tests that start the online program against a StandIn server, build a server or
 * client world from JSON template files, and drive its service components through their public
 * methods. Each test first calls Server, which writes the world's template and creates the world
 * on the program's thread. Player then signs a user in and loads a profile object under the
 * world's root, and UserComponent waits until that user's matching component has initialized.
 * Every call into a component goes through OnServer or Call, which run it on the world's
 * synchronization context, while the test awaits the returned task on its own thread. Where a test
 * depends on settings in standIn.Server, it sets them before Server runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Game;
using Ixtarex.Engine;
using Ixtarex.OnlinePlatform;
using Ixtarex.Tests.Online;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixtarex.Tests.Engine
{
    // The service components on a server world of the started program, signed in to the
    // federation stand-in.
    [Collection("engine start")]
    public partial class ServicesTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder named with a fresh GUID in "N" form (32 hex
        /// digits, no dashes), so templates from parallel or repeated runs do not collide.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "services-" + Guid.NewGuid().ToString("N"));
        readonly StandIn standIn = new StandIn();
        readonly GameApplication app;
        /// <summary>
        /// Null until Server runs; OnServer and UserComponent dereference it, so every test must
        /// call Server before touching components.
        /// </summary>
        World server;

        public ServicesTests()
        {
            // The folder must exist before any Template call writes into it.
            Directory.CreateDirectory(dir);
            // The server signs in with the game server's credential at the stand-in.
            app = StartTests.StartOnline(standIn);
        }

        public void Dispose()
        {
            // The program and its worlds are stopped before standIn is disposed, so no world is
            // still sending requests while that server shuts down.
            StartTests.Stop(app);
            standIn.Dispose();
            // The recursive delete removes every template written during the test along with the
            // folder.
            Directory.Delete(dir, true);
        }

        static void Until(Func<bool> condition) => StartTests.Until(condition);

        // Runs on the server world's thread and hands back what it started.
        T OnServer<T>(Func<World, T> action)
        {
            // Send blocks until the delegate has run on the world's context, so result is assigned
            // by the time it is returned.
            var result = default(T);
            // When T is a Task, the task is only started here and not awaited; Call relies on this
            // to start work on the world's thread and await it from the test.
            server.Context.Send(_ => result = action(server), null);
            return result;
        }

        string Template(string name, string components)
        {
            // Writing the same name again replaces the file, which Player does for every player it
            // loads.
            var path = Path.Combine(dir, name);
            // For example, Template("Profile.tx", "\"Profile\": {...}") writes { "$type":
            // "Ixtarex.Engine.GameObject", "Profile": {...} }, so components must be a list of
            // JSON object members.
            File.WriteAllText(path, "{ \"$type\": \"Ixtarex.Engine.GameObject\", " + components + " }");
            return path;
        }

        // A server world beside the program's own, as the server manager makes one for a slot, with
        // the online platform, sign-in and the given scene components.
        void Server(string sceneComponents, bool play = false, bool isServer = true)
        {
            // The synchronization, server, online platform and authentication components are
            // present in every world these tests build, and the scene components are appended
            // after them.
            var file = Template("Server.tx", "\"SynchronizationComponent\": { \"$type\": \"Ixtarex.Engine.SynchronizationComponent\" }, " +
                "\"ServerComponent\": { \"$type\": \"Ixtarex.Engine.ServerComponent\" }, " +
                "\"OnlinePlatformComponent\": { \"$type\": \"Ixtarex.Engine.OnlinePlatformComponent\" }, " +
                "\"AuthenticationComponent\": { \"$type\": \"Ixtarex.Engine.AuthenticationComponent\" }, " + sceneComponents);
            // The world is created and added to app.Worlds inside the program's context, so the
            // program's own thread sees a complete world.
            app.Context.Send(_ =>
            {
                server = new World(true, true, isServer, file);
                app.Worlds.Add(server);
                // Play mode is set only after the world has joined app.Worlds.
                if (play)
                    server.PlayMode = PlayMode.Playing;
            }, null);
        }

        // A manager whose user objects hold the given components.
        string Manager<T>(string userComponents) where T : ManagerBase =>
            $"\"{typeof(T).Name}\": {{ \"$type\": \"{typeof(T).FullName}\", \"UserObjectTemplate\": \"{Template(typeof(T).Name + ".tx", userComponents)}\" }}";

        // The player's profile loads on the server, as the connection's session opens it.
        async Task<Session> Player(string name, Type profile = null)
        {
            // The player signs in at standIn first; the session it returns is what the profile's
            // user components will hold.
            var session = await standIn.SignIn(name);
            // The profile type defaults to MainProfileComponent; the CRM tests pass GameProfile
            // instead.
            var template = Template("Profile.tx", $"\"Profile\": {{ \"$type\": \"{(profile ?? typeof(MainProfileComponent)).FullName}\" }}");
            // The user object is named after the player and placed directly under the world's
            // root, where Find and UserComponent search for it.
            OnServer(w => UserObject(w.Root, template, name, session));
            return session;
        }

        // The user's object made from the template under the parent, each of its user components
        // holding the session.
        internal static GameObject UserObject(GameObject parent, string template, string name, Session session)
        {
            // SuspendCreate holds back the object's creation so that the sessions can be set
            // before FinishCreate completes it.
            var user = parent.AddGameObjectFromFile(template, name, null, null, CreateOptions.SuspendCreate);
            // ToList is needed because ForEach exists on List, not on IEnumerable.
            user.AllComponents.OfType<UserComponentBase>().ToList().ForEach(c => c.Session = session);
            user.FinishCreate();
            return user;
        }

        T UserComponent<T>(Session session) where T : UserComponentBase
        {
            T found = null;
            // Each poll runs the search on the world's thread and walks the whole tree, taking the
            // first component of type T that holds this session and reports IsInitialized.
            Until(() => (found = OnServer(w => Find<T>(w.Root).FirstOrDefault(c => c.Session == session && c.IsInitialized))) != null);
            // If a component for the same player exists twice, the first one found in tree order
            // wins; the clan test waits for the old object to be gone to avoid this.
            return found;
        }

        /// <summary>
        /// Depth-first: an object's own components come before those of its children, recursively.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<T> Find<T>(GameObject o) where T : Component =>
            o.GetComponents<T>().Concat(o.Children.SelectMany(Find<T>));

        /// <summary>
        /// The call starts on the world's thread, and the test awaits the task it returns.
        /// </summary>
        Task<R> Call<R>(Func<Task<R>> call) => OnServer(_ => call());

        Task Call(Func<Task> call) => OnServer(_ => call());

        [Fact]
        public async Task E17_TheServerOpensItsSessionAndOneForEachUserAndHearsOfBans()
        {
            // A server world with only the fixed components, so Authentication is the component
            // under test.
            Server("");
            // The component is fetched on the world's thread; later calls on it go through Call.
            var authentication = OnServer(w => w.Authentication);
            // Dan signs in at standIn before the server opens a session for the same credential
            // below.
            await standIn.SignIn("dan");
            BannedFrom banned = null;
            // Returning 0 only satisfies OnServer's result type; the handler records the
            // BannedFrom argument of the UserBanned event.
            OnServer(w => { w.AddHandler<BannedFrom>(ClientLink.UserBanned, (_, e) => banned = e); return 0; });

            Assert.True(await Call(() => authentication.OpenGameServerSession(default)));
            var dan = await Call(() => authentication.OpenSessionForUser("anonymous:dan", "device-dan", StandIn.ClientId));
            // The session's credential is the same string the server asked for.
            Assert.Equal("anonymous:dan", (string)dan.Credential);

            // The ban refers to this asset by name and to its "cheating" entry, which holds the
            // reason text per language.
            standIn.Server.Assets.Put(StandIn.ClientId, "bans", Encoding.UTF8.GetBytes("{\"cheating\":{\"en\":\"Banned for cheating\"}}"));
            standIn.Server.Auth.Ban("anonymous:dan", "bans", "cheating");
            // Once dan is banned, opening his session again throws UserBannedException, and the
            // UserBanned event reaches the world's handler.
            await Assert.ThrowsAsync<UserBannedException>(() => Call(() => authentication.OpenSessionForUser("anonymous:dan", "device-dan", StandIn.ClientId)));
            Assert.NotNull(banned);
        }

        [Fact]
        public async Task E17_TheClientOpensItsAnonymousSessionMakesATransferCodeAndHearsOfItsBan()
        {
            // A client world: the device's anonymous account and its info come from the native side.
            Server(Scene<LocalStorageComponent>() + ", " +
                $"\"LocalizationFormatterComponent\": {{ \"$type\": \"Ixtarex.Engine.LocalizationFormatterComponent\", \"TablesLocation\": \"{dir}\", \"SupportedLanguages\": [\"en\"] }}, " +
                Scene<LocalizationComponent>(), play: true, isServer: false);
            var authentication = OnServer(w => w.Authentication);
            var codes = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // Each entry records the action and whether a code came with it, so a created code
            // shows up as "create True".
            authentication.TransferCodeAction += (_, e) => codes.Enqueue(e.Action + " " + (e.Code != null));

            Assert.True(await Call(() => authentication.OpenAnonymousSession(default)));
            Assert.Equal(CredentialType.anonymous, authentication.AnonymousCredential.CredentialType);
            Assert.Equal((string)authentication.Session.FedId, (string)authentication.FedId);
            var code = await Call(() => authentication.GetTransferCode(default));
            // Another player, eve, authorizes the code at standIn, and a non-empty answer shows
            // the code was valid there.
            Assert.False(string.IsNullOrEmpty(await (await standIn.SignIn("eve")).AuthorizeTransferCode(code.Code, default)));
            // Exactly one transfer-code event has been raised, and it was a creation that carried
            // a code.
            Assert.Equal(new[] { "create True" }, codes);

            standIn.Server.Assets.Put(StandIn.ClientId, "bans", Encoding.UTF8.GetBytes("{\"cheating\":{\"en\":\"Banned for cheating\"}}"));
            // The ban targets the device's anonymous credential, the one the client signed in
            // with.
            standIn.Server.Auth.Ban((string)authentication.AnonymousCredential, "bans", "cheating");
            // Disconnect drops the open session so that the next open goes back to the server and
            // meets the ban.
            OnServer(w => { authentication.Disconnect(); return 0; });
            Assert.False(await Call(() => authentication.OpenAnonymousSession(default)));
            // A refused open leaves the component marked as fully banned.
            Assert.True(authentication.IsFullyBanned);
        }

        // A mandatory-update status announced by the environment switcher lets the session open,
        // then stops every later request; UpgradeRequired is kept for a refused client.
        [Fact]
        public async Task E17_AMandatoryUpdateStatusStopsLaterSessions()
        {
            // The status is set before the world starts, so its first request already sees it.
            standIn.Server.Config.Status = "mandatory_update";
            Server(Scene<LocalStorageComponent>() + ", " +
                $"\"LocalizationFormatterComponent\": {{ \"$type\": \"Ixtarex.Engine.LocalizationFormatterComponent\", \"TablesLocation\": \"{dir}\", \"SupportedLanguages\": [\"en\"] }}, " +
                Scene<LocalizationComponent>(), play: true, isServer: false);
            var authentication = OnServer(w => w.Authentication);
            var upgrade = false;
            // The flag stays false unless UpgradeRequired is raised, which lets the test tell a
            // mandatory update apart from a refused client.
            OnServer(w => { w.AddHandler<ClientLink.EventArgs>(ClientLink.UpgradeRequired, (_, e) => upgrade = true); return 0; });

            Assert.True(await Call(() => authentication.OpenAnonymousSession(default)));
            // The first open still succeeds, and the component records the mandatory-update state.
            Assert.True(authentication.IsMandatoryUpdate);
            OnServer(w => { authentication.Disconnect(); return 0; });
            // After a disconnect, the next open fails even though the status was never changed.
            Assert.False(await Call(() => authentication.OpenAnonymousSession(default)));
            Assert.False(upgrade);
        }

        // The environment switcher refuses a client below its minimum version: the client is told
        // to upgrade and makes no more requests.
        [Fact]
        public async Task E17_AClientBelowTheMinimumVersionIsToldToUpgrade()
        {
            // The minimum is raised before the world starts, so its first request is refused.
            standIn.Server.Config.MinimumVersion = new Version(1, 1);
            Server(Scene<ClientComponent>() + ", " + Scene<LocalStorageComponent>() + ", " +
                $"\"LocalizationFormatterComponent\": {{ \"$type\": \"Ixtarex.Engine.LocalizationFormatterComponent\", \"TablesLocation\": \"{dir}\", \"SupportedLanguages\": [\"en\"] }}, " +
                Scene<LocalizationComponent>(), play: true, isServer: false);
            var authentication = OnServer(w => w.Authentication);
            var upgrade = false;
            OnServer(w => { w.AddHandler<ClientLink.EventArgs>(ClientLink.UpgradeRequired, (_, e) => upgrade = true); return 0; });

            // The open's result carries the UpgradeRequiredException instead of letting it escape.
            Assert.IsType<UpgradeRequiredException>((await Call(() => authentication.OpenAnonymousSession(default))).Exception);
            Assert.True(upgrade);
            Assert.True(authentication.IsUpgradeRequired);
            // Clearing the minimum does not undo the refusal: the component has stopped making
            // requests, so the next open still fails.
            standIn.Server.Config.MinimumVersion = null;
            Assert.False(await Call(() => authentication.OpenAnonymousSession(default)));
        }

        [Fact]
        public async Task E8_SetLanguageWithASessionOpenStoresItInTheOnlineProfile()
        {
            Server(Scene<LocalStorageComponent>() + ", " +
                $"\"LocalizationFormatterComponent\": {{ \"$type\": \"Ixtarex.Engine.LocalizationFormatterComponent\", \"TablesLocation\": \"{dir}\", \"SupportedLanguages\": [\"en\", \"de\"] }}, " +
                Scene<LocalizationComponent>(), play: true, isServer: false);
            var authentication = OnServer(w => w.Authentication);
            Assert.True(await Call(() => authentication.OpenAnonymousSession(default)));

            // The language is changed on the world's thread with the session already open.
            OnServer(w => { w.Localization.SetLanguage("de"); return 0; });
            var storage = authentication.Session.GetService<StorageService>();
            // Faulted or cancelled reads count as false, so the poll keeps going; the field holds
            // the JSON-encoded string, hence the quotes around de.
            Until(() => storage.GetProfileField("language", default).ContinueWith(t => t.IsCompletedSuccessfully && t.Result == "\"de\"").Result);
        }

        [Fact]
        public async Task E18_PlayersCreateSearchJoinAndLeaveClansThroughTheirClanComponents()
        {
            Server(Manager<ClanManager>("\"ClanComponent\": { \"$type\": \"Ixtarex.Engine.ClanComponent\" }"));
            var ann = UserComponent<ClanComponent>(await Player("ann"));
            var ben = UserComponent<ClanComponent>(await Player("ben"));

            // An open clan capped at 30 members, created by ann.
            Assert.Equal(ClanOperationResult.Success, await Call(() => ann.CreateClan(default, "Wolves", description: "we hunt", clanMaxSize: 30, membership: ClanMembership.Open)));
            Assert.Equal("Wolves", ann.Clan.Name);
            // Looking up a clan that does not exist leaves the player's own clan and profile as they are.
            await Call(() => ann.GetClan(default, "no-such-clan"));
            Assert.NotNull(ann.Clan);
            // The "clan" field in ann's profile holds the clan's id as a JSON string.
            Assert.Equal($"\"{ann.Clan.Id}\"", await Call(() => ann.Session.GetService<StorageService>().GetProfileField("clan", default)));

            var found = await Call(() => ben.SearchClans(default, "Clan", "Wolves"));
            Assert.Equal(ann.Clan.Id, Assert.Single(found).Id);
            // A search by matchmaking score asks the social service for that search.
            var searches = new List<string>();
            // Every call that standIn answers adds its path; the lock is needed because answers
            // arrive on other threads.
            standIn.Server.Answered += call => { lock (searches) searches.Add(string.Join("/", call.Path)); };
            // A search by matchmaking score alone still finds ann's clan.
            Assert.Equal(ann.Clan.Id, Assert.Single(await Call(() => ben.SearchClans(default, "Clan", matchmakingScore: 10))).Id);
            lock (searches) Assert.Contains(searches, path => path.EndsWith("find/matchmaking_score"));
            // The name check ignores case, so "wolves" clashes with "Wolves".
            Assert.Equal(ClanOperationResult.ClanWithSameNameExists, await Call(() => ben.CreateClan(default, "wolves")));
            // The clan is open, so ben joins at once without leaving a request.
            Assert.Equal(ClanOperationResult.Success, await Call(() => ben.JoinClan(default, found[0].Id)));
            Assert.Equal(ann.Clan.Id, ben.Clan.Id);

            // The owner keeps the clan's name while changing the rest; a member's reload brings it.
            Assert.Equal(ClanOperationResult.Success, await Call(() => ann.UpdateClan(default, "Wolves", "we hunt at night")));
            // The update passed no size, and the limit of 30 set at creation remains.
            Assert.Equal(30, ann.Clan.MemberLimit);
            // The member signs in again: their profile's clan is loaded.
            OnServer(w => { ben.GameObject.Destroy(); return 0; });
            // Waiting until only ann's component is left keeps UserComponent from returning ben's
            // old one.
            Until(() => OnServer(w => Find<ClanComponent>(w.Root).Count()) == 1);
            ben = UserComponent<ClanComponent>(await Player("ben"));
            Until(() => ben.Clan != null);
            Assert.Equal("we hunt at night", ben.Clan.Description);
            // The clan hears that the member logged in.
            Until(() => Call(() => ben.Clan.GetLastAlerts(default)).Result.Any(p => p.ExtraFields?.Type == ClanNotifictionType.LoggedIn && (string)p.ExtraFields.TriggeredBy?.Credential == (string)ben.Session.Credential));

            Assert.Equal(ClanOperationResult.Success, await Call(() => ann.KickMember(default, ben.Session.FedId)));
            // The owner leaves, and ann's component then holds no clan.
            Assert.Equal(ClanOperationResult.Success, await Call(() => ann.LeaveClan(default, true)));
            Assert.Null(ann.Clan);
        }

        [Fact]
        public async Task E18_ClanMembersChatInTheirClanRoom()
        {
            // Each user object holds both a clan and a chat component, so the chat follows the
            // user's clan.
            Server(Manager<ClanManager>("\"ClanComponent\": { \"$type\": \"Ixtarex.Engine.ClanComponent\" }, \"ChatComponent\": { \"$type\": \"Ixtarex.Engine.ChatComponent\" }"));
            var ann = await Player("ann");
            var ben = await Player("ben");
            var annClan = UserComponent<ClanComponent>(ann);
            var benClan = UserComponent<ClanComponent>(ben);
            await Call(() => annClan.CreateClan(default, "Wolves", membership: ClanMembership.Open));
            await Call(() => benClan.JoinClan(default, annClan.Clan.Id));

            var annChat = annClan.GetComponent<ChatComponent>();
            var benChat = benClan.GetComponent<ChatComponent>();
            // Both players must be listening in the room before a message is sent, or ben could
            // miss it.
            Until(() => annChat.ChatRoomState == ChatRoomState.Listening && benChat.ChatRoomState == ChatRoomState.Listening);
            Assert.Equal(ChatOperationResult.Success, await Call(() => annChat.SendMessage(default, "hello wolves")));
            // The messages are read on the world's thread, where the chat room updates them.
            Until(() => OnServer(w => benChat.ChatRoom.ChatMessages.Any(m => m.Message == "hello wolves")));
            // A clan room does not change its language, and the call reports that instead of
            // failing.
            Assert.Equal(ChatOperationResult.IgnoringLanguageChanges, await Call(() => benChat.ChangeLanguage(default, "fr")));
        }

        [Fact]
        public async Task E18_APlayerWhoChangesLanguageRejoinsThePublicRoom()
        {
            // Every user object joins the public room named lobby by itself, and the world plays
            // so it can start.
            Server(Manager<SocialManager>("\"ChatComponent\": { \"$type\": \"Ixtarex.Engine.ChatComponent\", \"IsPublicRoom\": true, \"ChatRoomNameServer\": \"lobby\", \"AutomaticSelfStart\": true }"), play: true);
            var annChat = UserComponent<ChatComponent>(await Player("ann"));
            var benChat = UserComponent<ChatComponent>(await Player("ben"));
            Until(() => annChat.ChatRoom?.Listening == true && benChat.ChatRoom?.Listening == true);

            Assert.Equal(ChatOperationResult.Success, await Call(() => benChat.ChangeLanguage(default, "fr")));
            // The change is complete once ben's room reports French and is listening again.
            Until(() => benChat.ChatRoom.Language == "fr" && benChat.ChatRoom.Listening);
            Assert.Equal(ChatOperationResult.Success, await Call(() => annChat.SendMessage(default, "bonjour")));
            // Ann's message still reaches ben after his room changed language.
            Until(() => OnServer(w => benChat.ChatRoom.ChatMessages.Any(m => m.Message == "bonjour")));
        }

        [Fact]
        public async Task E18_SocialProfilesAndTheRequestsToJoinAnApprovedClan()
        {
            Server(Manager<ClanManager>("\"ClanComponent\": { \"$type\": \"Ixtarex.Engine.ClanComponent\" }") + ", " +
                Manager<SocialManager>("\"SocialProfileComponent\": { \"$type\": \"Ixtarex.Engine.SocialProfileComponent\" }, \"SocialRequestComponent\": { \"$type\": \"Ixtarex.Engine.SocialRequestComponent\" }"));
            var ann = await Player("ann");
            var ben = await Player("ben");
            var cid = await Player("cid");

            var annProfile = UserComponent<SocialProfileComponent>(ann);
            await Call(() => annProfile.UpdateSocialProfile(default, "Ann the Wolf"));
            // The name read back is the one just stored.
            Assert.Equal("Ann the Wolf", (await Call(() => annProfile.GetSocialProfile(default))).Name);

            var annClan = UserComponent<ClanComponent>(ann);
            // No membership is passed, so the clan is not open.
            await Call(() => annClan.CreateClan(default, "Wolves"));
            // The clan is owner-approved: joining leaves a request for the owner.
            Assert.Equal(ClanOperationResult.Success, await Call(() => UserComponent<ClanComponent>(ben).JoinClan(default, annClan.Clan.Id)));
            Assert.Equal(ClanOperationResult.Success, await Call(() => UserComponent<ClanComponent>(cid).JoinClan(default, annClan.Clan.Id)));
            var cidRequests = UserComponent<SocialRequestComponent>(cid);
            // Cid has exactly one sent request, and it is cancelled below.
            var sent = Assert.Single(await Call(() => cidRequests.GetSentPendingRequests()));
            await Call(() => cidRequests.CancelSentPendingRequests(sent.Id, default));
            // Cancelling cid's request leaves ben's in place.
            Assert.Single(await Call(() => UserComponent<SocialRequestComponent>(ben).GetSentPendingRequests()));

            var annRequests = UserComponent<SocialRequestComponent>(ann);
            var pending = Assert.Single(await Call(() => annRequests.GetPendingRequests()));
            // Only ben's request reaches ann, which shows that cid's cancellation removed his.
            Assert.Equal("anonymous:ben", (string)pending.Requester.Credential);
            await Call(() => annRequests.MakeChoiceOnPendingRequest(SocialApi.RequestOperation.accept, pending.Id, default));
            Assert.Empty(await Call(() => annRequests.GetPendingRequests()));
            // Kicking ben succeeds, which shows that accepting the request made him a member.
            Assert.Equal(ClanOperationResult.Success, await Call(() => annClan.KickMember(default, ben.FedId)));
        }

        [Fact]
        public async Task E18_AMessagePostedThroughAPlayersTransportRaisesTheOthersLiveAlert()
        {
            Server(Manager<SocialManager>("\"AlertsComponent\": { \"$type\": \"Ixtarex.Engine.AlertsComponent\" }, \"MessagingSessionComponent\": { \"$type\": \"Ixtarex.Engine.MessagingSessionComponent\" }"));
            var ann = await Player("ann");
            var ben = await Player("ben");
            var alerts = new System.Collections.Concurrent.ConcurrentQueue<Alert>();
            // The handler runs on whichever thread raises the alert, hence the concurrent queue.
            UserComponent<AlertsComponent>(ann).NewAlert += (_, alert) => alerts.Enqueue(alert);

            var benMessaging = UserComponent<MessagingSessionComponent>(ben);
            // Ben posts to ann's inbox and asks for an alert to be raised.
            await Call(() => benMessaging.GetTransport(MessagingTransportType.inbox).PostMessage(ann.FedId, "hello ann", alertKairos: true));
            Until(() => alerts.Any());
            // Exactly one alert arrives, a MessageAlert that names the inbox transport.
            Assert.Equal("inbox", Assert.IsType<MessageAlert>(alerts.Single()).Transport);
        }

        [Fact]
        public async Task E18_ThePlayersProfileBanksTheirPlayTimeInTheStandardProfile()
        {
            Server("");
            var ann = await Player("ann");
            var profile = UserComponent<MainProfileComponent>(ann);
            // Sleeping more than a second guarantees at least one second of play time before the
            // save.
            Thread.Sleep(1100);

            await Call(() => profile.SaveProfile(default));
            // The standard profile is read straight through ann's session from the test's thread.
            var standard = await ann.GetService<StorageService>().GetProfile().GetStandardProfile(default);
            Assert.True(standard.TotalPlaytime >= TimeSpan.FromSeconds(1), standard.TotalPlaytime.ToString());
            // The saved total is kept in ticks; one second is 10,000,000 of them.
            Assert.True(profile.TotalPlayTimeSaved >= TimeSpan.FromSeconds(1).Ticks);
        }

        [Fact]
        public async Task E18_AFriendsGameRequestReachesTheSocialNetwork()
        {
            Server(Manager<SocialManager>("\"FriendsComponent\": { \"$type\": \"Ixtarex.Engine.FriendsComponent\" }"));
            var friends = UserComponent<FriendsComponent>(await Player("ann"));
            var ready = 0;
            friends.OnFriendListReadyEvent += () => ready++;

            // The request is sent on the world's thread.
            OnServer(w => { friends.SendFacebookGameRequest(); return 0; });
            // The ready event has been raised exactly once by the time Send returns, so it fires
            // inside the call itself.
            Assert.Equal(1, ready);
            friends.Dispose();
            // After Dispose, the same call throws ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => friends.SendFacebookGameRequest());
        }

        /// <summary>
        /// For example, Scene&lt;LocalStorageComponent&gt;() gives "LocalStorageComponent": {
        /// "$type": "&lt;its full type name&gt;" }, one member to add to a template's component
        /// list.
        /// </summary>
        static string Scene<T>() => $"\"{typeof(T).Name}\": {{ \"$type\": \"{typeof(T).FullName}\" }}";

        [Fact]
        public async Task E20_APointcutTriggersTheCrmActionsWhoseLimitsPass()
        {
            // Both actions listen for level_up. The action gems has frequency 1 and a limit of one
            // per 3600 seconds, while never has frequency 0 and no limits.
            standIn.Server.Configs.Configuration = JObject.Parse(@"{ 'pointcut_actions': [
                { 'id': 'gems', 'type': 'give_object', 'frequency': 1, 'object': 'gem', 'quantity': 5,
                  'pointcuts': [ { 'name': 'level_up' } ], 'limit': [ { 'interval': 3600, 'max': 1 } ] },
                { 'id': 'never', 'type': 'give_object', 'frequency': 0, 'object': 'gem', 'quantity': 1,
                  'pointcuts': [ { 'name': 'level_up' } ], 'limit': [] } ] }");
            Server(Scene<CommanderComponent>() + ", " + Scene<LocalStorageComponent>() + ", " +
                $"\"LocalizationFormatterComponent\": {{ \"$type\": \"Ixtarex.Engine.LocalizationFormatterComponent\", \"TablesLocation\": \"{dir}\", \"SupportedLanguages\": [\"en\"] }}, " +
                Scene<LocalizationComponent>() + ", " + Scene<ProfileManager>() + ", " + Manager<CrmManager>(Scene<CRMComponent>()), play: true);
            // The CRM tests load GameProfile as the player's profile.
            var ann = await Player("ann", typeof(GameProfile));
            var crm = UserComponent<CRMComponent>(ann);
            var triggered = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // Each triggered action is marked handled and its id recorded.
            crm.PointcutActionTriggered += (_, e) => { foreach (var a in e.Actions) { a.Handled = true; triggered.Enqueue(a.Action.Id); } };

            OnServer(w => { crm.LevelUp(2); return 0; });
            Until(() => triggered.Count == 1);
            // Only gems fires; never does not fire for the first level-up.
            Assert.Equal("gems", triggered.Single());
            OnServer(w => { crm.LevelUp(3); return 0; });
            // The pause gives a second trigger time to arrive if it were going to fire; none does,
            // because gems has already used its one firing for the hour.
            Thread.Sleep(300);
            Assert.Single(triggered);
        }

        [Fact]
        public async Task E20_TheServersCrmSettingsMergeItsClientsBlockOverTheDefault()
        {
            // The default block gives rounds 3 and bots 2, and the block keyed by the client id
            // overrides bots with 5.
            standIn.Server.Configs.Configuration = JObject.Parse(@"{ 'game': { '_ServerConfig': {
                'default': { 'rounds': 3, 'bots': 2 }, '" + StandIn.ClientId + @"': { 'bots': 5 } } } }");
            Server(Scene<CRMServerSettingsComponent>(), play: true);
            // The scene components live on a child of the root named "Scene Components".
            var settings = OnServer(w => w.Root.GetChildByName("Scene Components").GetComponent<CRMServerSettingsComponent>());

            Until(() => settings.GameParameters != null);
            // The merge keeps rounds from the default and takes bots from the client's block,
            // giving { rounds: 3, bots: 5 }.
            Assert.True(JToken.DeepEquals(JObject.Parse("{ 'rounds': 3, 'bots': 5 }"), settings.GameParameters), settings.GameParameters.ToString());
        }

        [Fact]
        public async Task CrmLimitsCountTheOccurrencesInTheirOwnIntervalAndAPointcutWithoutDelayFires()
        {
            // The one action has two limits, one per second and three per hour, and each one
            // counts occurrences within its own interval.
            standIn.Server.Configs.Configuration = JObject.Parse(@"{ 'pointcut_actions': [
                { 'id': 'gems', 'type': 'give_object', 'frequency': 1, 'object': 'gem', 'quantity': 5,
                  'pointcuts': [ { 'name': 'level_up' } ], 'limit': [ { 'interval': 1, 'max': 1 }, { 'interval': 3600, 'max': 3 } ] } ] }");
            Server(Scene<CommanderComponent>() + ", " + Scene<LocalStorageComponent>() + ", " +
                $"\"LocalizationFormatterComponent\": {{ \"$type\": \"Ixtarex.Engine.LocalizationFormatterComponent\", \"TablesLocation\": \"{dir}\", \"SupportedLanguages\": [\"en\"] }}, " +
                Scene<LocalizationComponent>() + ", " + Scene<ProfileManager>() + ", " + Manager<CrmManager>(Scene<CRMComponent>()), play: true);
            var crm = UserComponent<CRMComponent>(await Player("ann", typeof(GameProfile)));
            var triggered = 0;
            crm.PointcutActionTriggered += (_, e) => triggered += e.Actions.Count;
            var levelUp = new System.Collections.Generic.Dictionary<string, object> { { "level", 2 } };

            // The last argument is 0, the no-delay case the test is named for, and the pointcut
            // fires.
            OnServer(w => { crm.Pointcut("level_up", levelUp, 0); return 0; });
            Until(() => triggered == 1);
            OnServer(w => { crm.Pointcut("level_up", levelUp); return 0; });
            Thread.Sleep(300);
            // The second pointcut came within the same second and was blocked by the one-second
            // limit, while the hour's limit of three still had room.
            Assert.Equal(1, triggered);
            // Past the one-second limit, the hour's limit still lets it through.
            Thread.Sleep(1000);
            OnServer(w => { crm.Pointcut("level_up", levelUp); return 0; });
            Until(() => triggered == 2);
        }

        [Fact]
        public async Task ClanNamesAreCheckedBeforeTheServiceIsAsked()
        {
            Server(Manager<ClanManager>("\"ClanComponent\": { \"$type\": \"Ixtarex.Engine.ClanComponent\" }"));
            var cid = UserComponent<ClanComponent>(await Player("cid"));

            Assert.Equal(ClanOperationResult.BlankName, await Call(() => cid.CreateClan(default, "  ")));
            // A blank name and a one-letter name are each refused with their own result.
            Assert.Equal(ClanOperationResult.NameTooShort, await Call(() => cid.CreateClan(default, "W")));
            // The empty third argument is refused as a category.
            Assert.Equal(ClanOperationResult.InvalidCategory, await Call(() => cid.CreateClan(default, "Wolves", "")));
            // None of the refused attempts created a clan.
            Assert.Null(cid.Clan);
        }
    }
}
