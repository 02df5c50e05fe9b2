/*
 * Runs the online client against a FederationServer.Server started inside the test process.
 * StandIn starts one server per test on a free loopback port and points the static chat-report and
 * ban-tool URLs at it. It signs users in anonymously through a new Federation each time. The job
 * tests cover sign-in, credential linking, transfer codes, aliases, profile storage and
 * leaderboards. The rule tests cover failed and banned sign-ins, logging, retries, a shared
 * configuration load and profile section saves. Some tests use the server's Answered event and a
 * ManualResetEventSlim to hold an answer open, so the client can be checked while a request is
 * still in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Logs;
using Ixtarex.OnlinePlatform;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixtarex.Tests.Online
{
    /// <summary>A federation stand-in of its own on a free port of 127.0.0.1, and the client's way in.
    /// It points the fixed addresses (chat reports, ban tool) at itself, so tests that use it run one at a time.</summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Federations from NewFederation are built with this id, and the tests store assets,
        /// coupons and ban messages on the server under it, so both sides have to use the same
        /// value.
        /// </summary>
        public const string ClientId = "1234:56789:1.0.0:android:googleplay";
        public FederationServer.Server Server { get; }

        // A port of 127.0.0.1 that nothing listens on.
        public static int FreePort()
        {
            // Port 0 lets the operating system pick an unused port, and the listener is stopped at
            // once so the server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public StandIn()
        {
            // The server is started before its Url is read to build the static addresses below.
            Server = new FederationServer.Server(FreePort());
            Server.Start();
            // These two URLs are static, so they keep pointing at this server until the next
            // StandIn overwrites them. Dispose does not reset them.
            ChatApi.ReportUrl = Server.Url + "chat/reports";
            BanToolApi.BanToolStagingUrl = Server.Url + "bantool";
        }

        /// <summary>
        /// Builds a fresh Federation on every call, so a test can get a client that has not opened
        /// a session yet.
        /// </summary>
        public Federation NewFederation() => new Federation(ClientId, Server.Url);

        /// <summary>
        /// Signs in with an anonymous credential named after the user and a device id built from
        /// the same name. The first sign-in of a name makes the account, and later ones with the
        /// same password open that same account. Scopes are only sent when given.
        /// </summary>
        public Task<Session> SignIn(string user, string password = "secret", List<string> scopes = null) =>
            NewFederation().OpenSession(new Credential(CredentialType.anonymous, user), password, "device-" + user, null, scopes);

        /// <summary>
        /// Only stops the server; the static URLs set in the constructor are left as they are.
        /// </summary>
        public void Dispose() => Server.Stop();
    }

    /// <summary>A profile section under "game" with one writable and one read-only field.</summary>
    public class GameSection : ProfileSection
    {
        /// <summary>
        /// The section is stored under the "game" key, and the "{}" profile string starts it as an
        /// empty JSON object.
        /// </summary>
        public GameSection(Profile profile) : base(profile, "game")
        {
            ProfileString = "{}";
            // The true flag makes rank read-only. SaveSectionsWritesOnlyWritableFields shows that
            // a save changes coins but leaves a stored rank of 3 in place.
            includeFields = new List<Field> { new Field("coins"), new Field("rank", true) };
        }
    }

    /// <summary>A profile section under "options", saved whole.</summary>
    public class OptionsSection : ProfileSection
    {
        /// <summary>
        /// No includeFields list is set here, so the whole "options" object is saved.
        /// </summary>
        public OptionsSection(Profile profile) : base(profile, "options")
        {
            ProfileString = "{}";
        }
    }

    /// <summary>
    /// Sharing this collection with the platform test classes makes their tests run one after
    /// another, which the static URLs set by StandIn require.
    /// </summary>
    [Collection("federation stand-in")]
    public class OnlineJobTests
    {
        [Fact]
        public async Task O1_FindsTheServersSignsInAndUsesTheAccount()
        {
            using var standIn = new StandIn();
            var session = await standIn.SignIn("alice");

            Assert.True(session.IsOpen);
            // "local" is the datacenter name this server gives back when the client looks up its
            // servers.
            Assert.Equal("local", session.Federation.DatacenterName);
            Assert.Equal(CredentialType.fed_id, session.FedId.CredentialType);
            // A new account holds only the anonymous credential it signed in with.
            Assert.Equal(new[] { "anonymous:alice" }, (await session.GetCredentialList(default)).Select(c => (string)c));

            // LinkAction.error is passed. The next line then opens a session on another device
            // with only the linked credential and gets the same FedId.
            await session.LinkCredential(new Credential(CredentialType.facebook, "alice-fb"), "gc-secret", LinkAction.error, default);
            var relinked = await standIn.NewFederation().OpenSession(new Credential(CredentialType.facebook, "alice-fb"), "gc-secret", "other-device");
            Assert.Equal((string)session.FedId, (string)relinked.FedId);

            // The transfer code made by the first session is authorized through the second
            // session, and that call returns a non-empty string.
            var code = await session.GetTransferCode(default);
            Assert.False(string.IsNullOrEmpty(await relinked.AuthorizeTransferCode(code.Code, default)));

            // An alias made by one session resolves to the same fed id when looked up through
            // another session.
            var alias = await session.CreateAlias(default);
            Assert.Equal((string)session.FedId, (string)await relinked.LookupAlias(alias, default));

            // Asked with the client id alone, before any session.
            Assert.True(await standIn.NewFederation().CheckIfUserExists(default, new Credential(CredentialType.anonymous, "alice")));
            // "nobody" never signed in, so the check returns false. It is asked with the client id
            // alone, like the line above.
            Assert.False(await standIn.NewFederation().CheckIfUserExists(default, new Credential(CredentialType.anonymous, "nobody")));
        }

        [Fact]
        public async Task O2_StoresProfileSections()
        {
            using var standIn = new StandIn();
            var session = await standIn.SignIn("bob");
            var storage = session.GetService<StorageService>();
            // The options section is saved whole with volume 7.
            var game = await storage.GetProfile().GetProfileSection<OptionsSection>("options", default);
            game.JsonProfile["volume"] = 7;
            await game.Save(default);

            // Increment adds the numbers to what is stored: volume goes from 7 to 7 + 3 = 10, and
            // plays, which was not stored yet, becomes 2.
            await storage.SetProfileField("options", "{\"volume\":3,\"plays\":2}", "storage", Credential.Me, null, StorageApi.Operation.Increment, default);
            // Merge adds sound.music and keeps the fields already stored; the asserts below read
            // all three.
            await storage.SetProfileField("options", "{\"sound\":{\"music\":false}}", "storage", Credential.Me, null, StorageApi.Operation.Merge, default);

            var again = (await standIn.SignIn("bob")).GetService<StorageService>().GetProfile();
            var options = await again.GetProfileSection<OptionsSection>("options", default);
            Assert.Equal(10, (int)options.JsonProfile["volume"]);
            Assert.Equal(2, (int)options.JsonProfile["plays"]);
            Assert.False((bool)options.JsonProfile["sound"]["music"]);

            // This call does not load the section. The LoadSections call below loads both sections
            // in one go, and SaveSections then writes both edits together.
            var gameSection = again.GetProfileSection<GameSection>("game");
            await ProfileSection.LoadSections(new List<ProfileSection> { options, gameSection }, default);
            options.JsonProfile["volume"] = 1;
            gameSection.JsonProfile["coins"] = 50;
            await ProfileSection.SaveSections(new List<ProfileSection> { options, gameSection }, default);

            var third = (await standIn.SignIn("bob")).GetService<StorageService>();
            // GetProfileField takes a dotted section.field path and returns the value as JSON
            // text, so the numbers come back as "1" and "50".
            Assert.Equal("1", await third.GetProfileField("options.volume", default));
            Assert.Equal("50", await third.GetProfileField("game.coins", default));
        }

        [Fact]
        public async Task O3_RanksLeaderboardScores()
        {
            using var standIn = new StandIn();
            // The scores are ben 500, ann 300 and cid 100, so the ranks are 1, 2 and 3 in that
            // order.
            var users = new[] { ("ann", 300), ("ben", 500), ("cid", 100) };
            var boards = new Dictionary<string, Leaderboard>();
            var sessions = new Dictionary<string, Session>();
            foreach (var (name, score) in users)
            {
                sessions[name] = await standIn.SignIn(name);
                boards[name] = sessions[name].GetService<LeaderboardService>().GetLeaderboard("weekly");
                await boards[name].PostScore(score, name, replaceWhen: Leaderboard.ReplaceWhen.Higher);
            }

            // Top(0, 2) returns only the first two entries, but myEntry still gives cid's rank of
            // 3 even though cid is not on that page.
            var top = await boards["cid"].Top(0, 2);
            Assert.Equal(new[] { "ben", "ann" }, top.entries.Select(e => e.Name));
            Assert.Equal(3, top.totalEntries);
            Assert.Equal("3", top.myEntry.Rank);

            // ReplaceWhen.Higher keeps the stored 500 because the new 200 is lower.
            await boards["ben"].PostScore(200, "ben", replaceWhen: Leaderboard.ReplaceWhen.Higher);
            Assert.Equal("500", (await boards["ben"].SelfEntry(default)).Score);

            // The window for ann, who is rank 2, starts one place above her and holds three
            // entries: ranks 1 to 3.
            var around = await boards["ann"].AroundMe(-1, 3);
            Assert.Equal(new[] { "ben", "ann", "cid" }, around.entries.Select(e => e.Name));

            // Local boards hold the players of the caller's country; friends boards the caller and its connections.
            foreach (var (name, country) in new[] { ("ann", "CA"), ("ben", "FR"), ("cid", "CA") })
                await sessions[name].GetService<SocialProfileService>().UpdateSocialProfile(default, name, "en", country);
            // requiredApproval: false links ann and ben at once, without a pending request.
            await sessions["ann"].Federation.SendRequest(SocialApi.GetAddConnectionRequest(sessions["ann"], sessions["ben"].Credential, requiredApproval: false), default);
            // Only ann and cid share cid's country CA, so cid is second of 2 on the local board.
            var local = await boards["cid"].TopLocal();
            Assert.Equal(new[] { "ann", "cid" }, local.entries.Select(e => e.Name));
            Assert.Equal("2", local.myEntry.Rank);
            Assert.Equal(new[] { "cid" }, (await boards["cid"].AroundMeLocal(0, 1)).entries.Select(e => e.Name));
            // ann's friends board holds ann and her connection ben, ordered by score. cid has no
            // connections, so its board holds only cid.
            Assert.Equal(new[] { "ben", "ann" }, (await boards["ann"].Friends(default)).entries.Select(e => e.Name));
            Assert.Equal(new[] { "cid" }, (await boards["cid"].Friends(default)).entries.Select(e => e.Name));

            // After ben's score is deleted, the top board is left with ann and cid.
            await boards["ben"].DeleteScore(default);
            Assert.Equal(new[] { "ann", "cid" }, (await boards["ann"].Top()).entries.Select(e => e.Name));
        }
    }

    [Collection("federation stand-in")]
    public class OnlineRuleTests
    {
        [Fact]
        public async Task SignInFailsForAWrongPasswordAndForABannedAccount()
        {
            using var standIn = new StandIn();
            await standIn.SignIn("dan");

            // With a wrong password, the sign-in fails with an HTTP 401 Unauthorized status.
            var wrong = await Assert.ThrowsAsync<OnlineRequestFailedException>(() => standIn.SignIn("dan", "not-it"));
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.Response?.StatusCode);

            // The ban message is stored as an asset keyed by reason and language. Ban ties the
            // account to that asset and reason, and UserBannedException carries the localized
            // text.
            standIn.Server.Assets.Put(StandIn.ClientId, "bans", Encoding.UTF8.GetBytes("{\"cheating\":{\"en\":\"Banned for cheating\"}}"));
            standIn.Server.Auth.Ban("anonymous:dan", "bans", "cheating");
            var banned = await Assert.ThrowsAsync<UserBannedException>(() => standIn.SignIn("dan"));
            Assert.Equal("Banned for cheating", banned.BanInfo.GetLocalizedMessage("en"));
        }

        [Fact]
        public void ABanWhoseDescriptionIsPlainTextGetsTheDefaultNotice()
        {
            // A description that is plain text, not the structured form, falls back to the default
            // ban asset and text id.
            var ban = BannedFrom.FromForbiddenHttpRequest(new JObject { ["description"] = "account suspended" });
            Assert.Equal(("default_ban_messages", "text_15"), (ban.AssetName, ban.TextId));
        }

        [Fact]
        public void CustomPropertiesReadStoredNullsAndNumbersAsText()
        {
            // The stored keys carry a leading underscore, and Get is called with the name without
            // it.
            CustomProperties properties = new Dictionary<string, object> { ["_rank"] = null, ["_score"] = null, ["_level"] = "3" };
            // A stored null comes back as null, not as the "" passed in.
            Assert.Null(properties.Get("rank", ""));
            Assert.Equal(0, properties.Get("score", 0));
            // The stored text "3" is parsed into the int? type that was asked for.
            Assert.Equal(3, properties.Get<int?>("level", null));
        }

        class Recorder : ILogger
        {
            public readonly List<LogEntry> Entries = new List<LogEntry>();
            /// <summary>
            /// Adds and reads are done under a lock on the list; the tests read it under the same
            /// lock.
            /// </summary>
            public void EntryAdded(LogEntry entry) { lock (Entries) Entries.Add(entry); }
        }

        [Fact]
        public async Task GrantedScopesInAnotherOrderAreAccepted()
        {
            using var standIn = new StandIn();
            var recorder = new Recorder();
            Log.Settings.AddLogger(recorder);
            try
            {
                // Only the storage scope is asked for. The test passes when the Authorize step
                // logs no failed assertion.
                await standIn.SignIn("eve", scopes: new List<string> { "storage" });
            }
            finally
            {
                // The logger is removed in finally so that a failing sign-in does not leave it
                // attached to the static Log.Settings.
                Log.Settings.RemoveLogger(recorder);
            }
            lock (recorder.Entries)
                Assert.DoesNotContain(recorder.Entries, e => e.Member == "Authorize" && e.Message == "Assertion failed");
        }

        [Fact]
        public async Task RequestsAreLoggedWithoutTheAccessToken()
        {
            using var standIn = new StandIn();
            var session = await standIn.SignIn("hal");
            var recorder = new Recorder();
            Log.Settings.AddLogger(recorder);
            try
            {
                await session.GetService<SocialProfileService>().GetSocialProfile(default, session.Credential);
                await session.GetService<SocialProfileService>().UpdateStatusLine(default, "away");
            }
            finally
            {
                Log.Settings.RemoveLogger(recorder);
            }
            List<string> tokens;
            // The tokens the server has issued are copied into a list while holding the server
            // lock, so the check below works on that copy.
            lock (standIn.Server)
                tokens = standIn.Server.AccountsByToken.Keys.ToList();
            lock (recorder.Entries)
                Assert.DoesNotContain(recorder.Entries, e => e.Level == LogLevel.Info && tokens.Any(e.Message.Contains));
        }

        [Fact]
        public void NetworkFailuresAreRetried()
        {
            // No server is involved: Inspect is called directly with the initial state and a
            // connection error, and must answer Retry.
            var federation = new Federation(StandIn.ClientId, "http://127.0.0.1:1/");
            using var request = new FedRequestMessage(OnlineService.Storage, "profiles/me/myprofile", null);
            var result = federation.Inspect(federation.GetInitialState(), request, null, new HttpRequestException("connection refused"));
            Assert.Equal(InspectionResult.Retry, result);
        }

        [Fact]
        public async Task AConfigurationLoadOutlivesTheFirstCallerGivingUp()
        {
            using var standIn = new StandIn();
            var arrived = new TaskCompletionSource();
            using var held = new ManualResetEventSlim();
            // TrySetResult succeeds only for the first "urls" answer, so only that answer is held.
            // held.Wait blocks the thread that raises Answered until held.Set is called.
            standIn.Server.Answered += call => { if (call.Path[^1] == "urls" && arrived.TrySetResult()) held.Wait(); };
            var federation = standIn.NewFederation();
            using var givingUp = new CancellationTokenSource();

            // The first load starts and then stalls in the held answer. The second GetConfig is
            // started while the first is still open.
            var first = federation.GetConfig(givingUp.Token);
            await arrived.Task;
            var second = federation.GetConfig(default);
            // Cancelling ends only the first caller, which throws. Once the answer is released,
            // the second caller still gets a configuration.
            givingUp.Cancel();
            await Assert.ThrowsAnyAsync<Exception>(() => first);
            held.Set();
            Assert.NotNull(await second);
        }

        [Fact]
        public async Task SaveSectionsWritesOnlyWritableFields()
        {
            using var standIn = new StandIn();
            var storage = (await standIn.SignIn("fay")).GetService<StorageService>();
            // rank is stored as 3 before the section is loaded.
            await storage.SetProfileField("game", "{\"rank\":3}", "storage", Credential.Me, null, StorageApi.Operation.Set, default);
            var game = await storage.GetProfile().GetProfileSection<GameSection>("game", default);

            game.JsonProfile["coins"] = 7;
            game.JsonProfile["rank"] = 99;
            // The save sends only the writable fields, so the 99 never reaches the server.
            await ProfileSection.SaveSections(new List<ProfileSection> { game }, default);

            Assert.Equal("7", await storage.GetProfileField("game.coins", default));
            Assert.Equal("3", await storage.GetProfileField("game.rank", default));
        }

        [Fact]
        public async Task LoadSectionsCreatesTheProfileThatIsNotThereYet()
        {
            using var standIn = new StandIn();
            var storage = (await standIn.SignIn("gus")).GetService<StorageService>();
            // This section is not loaded yet, so the 5 is a local edit.
            var game = storage.GetProfile().GetProfileSection<GameSection>("game");
            game.JsonProfile["coins"] = 5;

            // The profile does not exist on the server yet. Loading keeps the local 5 and writes
            // it, which is why the server then gives back "5".
            await ProfileSection.LoadSections(new List<ProfileSection> { game }, default);

            Assert.Equal(5, (int)game.JsonProfile["coins"]);
            Assert.Equal("5", await storage.GetProfileField("game.coins", default));

            game.JsonProfile["coins"] = 6;
            // A later load through the profile leaves this section object's unsaved 6 unchanged.
            await storage.GetProfile().GetProfileSection<GameSection>("game", default);
            Assert.Equal(6, (int)game.JsonProfile["coins"]);
        }

        [Fact]
        public async Task SaveSectionsKeepsAnEditMadeWhileItsRequestIsOnTheWay()
        {
            using var standIn = new StandIn();
            var storage = (await standIn.SignIn("ida")).GetService<StorageService>();
            var game = await storage.GetProfile().GetProfileSection<GameSection>("game", default);
            var arrived = new TaskCompletionSource();
            using var held = new ManualResetEventSlim();
            // The first POST is held, so the edit below happens while the save's request is still
            // in flight.
            standIn.Server.Answered += call => { if (call.Method == "POST" && arrived.TrySetResult()) held.Wait(); };

            game.JsonProfile["coins"] = 1;
            var saving = ProfileSection.SaveSections(new List<ProfileSection> { game }, default);
            await arrived.Task;
            game.JsonProfile["coins"] = 2;
            held.Set();
            await saving;

            // The second save still sends the 2 made during the first save, so finishing the first
            // save did not mark that edit as saved.
            await ProfileSection.SaveSections(new List<ProfileSection> { game }, default);
            Assert.Equal("2", await storage.GetProfileField("game.coins", default));
        }
    }
}
