/*
 * Integration tests that start the engine, as a game server or as a device, from scene JSON that
 * names components by type, and check online services end to end. Covered are the CRM
 * configuration and its fallback, timed events, server and device tracking, the in-game browser,
 * crash reports, QA questions, the info bar, cheat profiles, credits, device events and CRM
 * pop-ups. Each test first sets what standIn.Server will answer, then starts the world. It acts on
 * the world through OnServer, Call or On and waits for asynchronous results with Until. The
 * nativeengine entry points let a test push device input and read back what the native side
 * received.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Game;
using Ixtarex.Engine;
using Ixtarex.OnlinePlatform;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixtarex.Tests.Engine
{
    // The info bar drawn by the game's own means: each label it adds, sets (colour and text) and
    // removes.
    public class ShownInfoBar : InfoBarComponent
    {
        /// <summary>
        /// Records every call in order; a concurrent queue is used because the world's thread
        /// writes here while the test thread polls and reads it.
        /// </summary>
        public readonly ConcurrentQueue<(Color Color, string Text)> Shown = new ConcurrentQueue<(Color, string)>();
        /// <summary>
        /// Returning true lets every update through, so the recorded labels don't depend on when
        /// the base would otherwise decide to refresh.
        /// </summary>
        protected override bool ShouldUpdate() => true;
        /// <summary>
        /// Returns 7 as the label's handle; the test later expects "remove 7", which holds only if
        /// the base keeps this value in label.
        /// </summary>
        protected override int AddLabel() { Shown.Enqueue((default, "add")); return 7; }
        protected override void UpdateLabel(Color backgroundColor, string toDisplay) => Shown.Enqueue((backgroundColor, toDisplay));
        /// <summary>
        /// Appending label shows which handle was removed, tying the removal back to the value
        /// AddLabel returned.
        /// </summary>
        protected override void RemoveLabel() => Shown.Enqueue((default, "remove " + label));
    }

    // A timed event of a kind of its own.
    public class GoldEvent : TimedEvent
    {
    }

    // CRM fallback, timed events and tracking on a server world of the started program.
    public partial class ServicesTests
    {
        /// <summary>
        /// Builds the scene JSON: commander, local storage, a localization formatter reading
        /// English tables from dir, localization, the profile manager, and a CrmManager whose
        /// argument carries the user components to create.
        /// </summary>
        string CrmScene(string userComponents) => Scene<CommanderComponent>() + ", " + Scene<LocalStorageComponent>() + ", " +
            $"\"LocalizationFormatterComponent\": {{ \"$type\": \"Ixtarex.Engine.LocalizationFormatterComponent\", \"TablesLocation\": \"{dir}\", \"SupportedLanguages\": [\"en\"] }}, " +
            Scene<LocalizationComponent>() + ", " + Scene<ProfileManager>() + ", " + Manager<CrmManager>(userComponents);

        /// <summary>
        /// The order matters: configure, start, sign in, stop the server, then create the player's
        /// object, so the CRM's fetch happens only after the service is gone.
        /// </summary>
        [Fact]
        public async Task E20_TheCrmFallsBackToTheBundledPreconfigurationWhenTheServiceIsUnreachable()
        {
            // One pointcut action is configured so that a CRM that had reached the service would
            // end up with a non-empty PointCutActions.
            standIn.Server.Configs.Configuration = JObject.Parse("{ 'pointcut_actions': [ { 'id': 'gems', 'type': 'give_object', 'pointcuts': [ { 'name': 'level_up' } ] } ] }");
            Server(CrmScene(Scene<CRMComponent>()), play: true);
            var ann = await standIn.SignIn("ann");
            // Stopping here, after sign-in but before the user object exists, is what makes the
            // CRM component's request fail.
            standIn.Server.Stop();
            var template = Template("Profile.tx", $"\"Profile\": {{ \"$type\": \"{typeof(GameProfile).FullName}\" }}");
            OnServer(w => UserObject(w.Root, template, "ann", ann));

            var crm = UserComponent<CRMComponent>(ann);
            var bundled = File.ReadAllText(Path.Combine(app.DataPath, "Config", "crmpreconfiguration.json"));
            // DeepEquals compares the JSON structure, so whitespace and key order in the bundled
            // file don't matter; the message prints the actual config on failure.
            Assert.True(JToken.DeepEquals(JObject.Parse(bundled), JObject.Parse(crm.CrmConfig.JsonConfigStr)), crm.CrmConfig.JsonConfigStr);
            Assert.Empty(crm.CrmConfig.PointCutActions);
        }

        // The CRM names the player's events (one to take part in, one advertised); the social
        // service describes them; each starts and finishes at its time (UTC, as the service gives
        // it), also when one ends as the next starts.
        [Fact]
        public async Task E20_TimedEventsAreBuiltFromTheCrmAndTheSocialServiceAndStartAndFinishAtTheirTimes()
        {
            // Only xp is listed for participation and only gold for advertisement; the last
            // assertions check that Participation holds just xp.
            standIn.Server.Configs.Configuration = JObject.Parse("{ 'groupware': { 'events': { 'participation': [ { 'id': 'xp' } ], 'advertisement': [ { 'id': 'gold' } ] } } }");
            // Starting two seconds ahead gives the component time to load both events before the
            // first one begins. xp runs from start to start+1 and gold from start+1 to start+2, so
            // xp ends in the same instant gold begins. The "o" format writes these UTC times in
            // round-trip form.
            var start = DateTime.UtcNow.AddSeconds(2);
            standIn.Server.Social.Events["xp"] = new JObject
            {
                ["name"] = "Double XP",
                ["start_date"] = start.ToString("o"),
                ["end_date"] = start.AddSeconds(1).ToString("o"),
                ["_template"] = "{ 'event_tuning': { 'event_type': { 'type': 'text', 'value': { 'text_plain': '" + typeof(TimedEvent).FullName + "' } }, " +
                    "'title': { 'type': 'text', 'value': { 'en': 'Double XP weekend' } } } }",
            };
            // Gold's template names GoldEvent as its event type, so the component builds it as
            // that class, and ForEach<GoldEvent> must then yield gold alone.
            standIn.Server.Social.Events["gold"] = new JObject
            {
                ["name"] = "Double gold",
                ["start_date"] = start.AddSeconds(1).ToString("o"),
                ["end_date"] = start.AddSeconds(2).ToString("o"),
                ["_template"] = "{ 'event_tuning': { 'event_type': { 'type': 'text', 'value': { 'text_plain': '" + typeof(GoldEvent).FullName + "' } }, " +
                    "'title': { 'type': 'text', 'value': { 'en': 'Double gold' } } } }",
            };
            Server(CrmScene(Scene<CRMComponent>() + ", " + Scene<TimeLimitedEventsComponent>()), play: true);
            var ann = await Player("ann", typeof(GameProfile));
            var events = UserComponent<TimeLimitedEventsComponent>(ann);
            var seen = new ConcurrentQueue<string>();
            // Both handlers queue a text with the ids, so the order of starts and finishes can be
            // compared as one sequence.
            events.OnEventsStarted += (_, e) => seen.Enqueue("started " + string.Join(",", e.Select(x => x.Id)));
            events.OnEventsFinished += (_, e) => seen.Enqueue("finished " + string.Join(",", e.Select(x => x.Id)));

            // Waiting for loading to end and for both events to exist keeps the lookups below from
            // seeing a half-built list.
            Until(() => !events.IsLoadingEvents && events.GetEvents<TimedEvent>().Count() == 2);
            Assert.Equal("Double XP weekend", events.GetEventById<TimedEvent>("xp").Title);
            var gold = new ConcurrentQueue<string>();
            events.ForEach<GoldEvent>(e => gold.Enqueue(e.Id));
            Assert.Equal(new[] { "gold" }, gold);
            Assert.Equal(new[] { "xp" }, UserComponent<CRMComponent>(ann).CrmConfig.TimeLimitedEvents.Participation);
            // The last finish is at start+2, about four seconds from creation, so this wait covers
            // all four notifications. The expected order shows that at the shared instant gold's
            // start is reported before xp's finish.
            Until(() => seen.Count == 4);
            Assert.Equal(new[] { "started xp", "started gold", "finished xp", "finished gold" }, seen);
        }

        // The server's events leave in packages at the tracking component's pace, over HTTPS; a
        // disable-tracking answer stops the sending.
        [Fact]
        public async Task E22_ServerEventsLeaveInPackagesAtTheirPaceAndABanCodeStopsThem()
        {
            // The tracking endpoint's certificate goes into the current user's root store so the
            // HTTPS connection to it validates; the finally block takes it out again.
            using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            roots.Open(OpenFlags.ReadWrite);
            roots.Add(standIn.Server.Tracking.Certificate);
            try
            {
                // MinSecondsIntervalPerPackage of 1 sets the package pace that the sleep below is
                // measured against.
                Server("\"GameTracking\": { \"$type\": \"" + typeof(GameTracking).FullName + "\", \"MinSecondsIntervalPerPackage\": 1 }", play: true);
                var tracking = OnServer(w => w.Root.GetChildByName("Scene Components").GetComponent<GameTracking>());
                // A game server session must be open before events are sent; the call has to
                // succeed.
                Assert.True(await Call(() => tracking.World.Authentication.OpenGameServerSession(default)));
                var packages = standIn.Server.Tracking.Packages;

                // Both events are tracked in one world call, so they fall into the same package.
                // The lambda returns 0 only because OnServer takes a function with a result.
                OnServer(w => { tracking.TrackServerEvent(51000, new { level = 2 }); tracking.TrackServerEvent(51001, null); return 0; });
                Until(() => packages.Count == 1);
                // The package's entity type and the ids of its two events are checked in the order
                // tracked.
                Assert.Equal("PhantomGS", packages[0].EntityType);
                Assert.Equal(new[] { 51000, 51001 }, packages[0].Events.Select(e => (int)e["id"]));

                // The answer is changed before the next event, so the package carrying 51002 still
                // goes out and receives it; what follows must stay unsent.
                standIn.Server.Tracking.Answer = 993;
                OnServer(w => { tracking.TrackServerEvent(51002, null); return 0; });
                Until(() => packages.Count == 2);
                OnServer(w => { tracking.TrackServerEvent(51003, null); return 0; });
                // 2.5 seconds is more than twice the one-second package interval, so a further
                // package would have arrived by now if sending had continued.
                Thread.Sleep(2500);
                Assert.Equal(2, packages.Count);
            }
            finally
            {
                roots.Remove(standIn.Server.Tracking.Certificate);
            }
        }

        /// <summary>
        /// Returns, as an ANSI string pointer, the page the native browser for the given handle has
        /// open.
        /// </summary>
        [DllImport("nativeengine")]
        static extern IntPtr BrowserStandIn_GetPage(IntPtr browser);

        // The device's browser opens at the marketing site that the federation locates once a
        // session is open: its customer-care pages, and a video link as its embeddable page.
        [Fact]
        public async Task E23_TheBrowserOpensCustomerCareAtTheLocatedMarketingSiteAndUrls()
        {
            // isServer: false starts the world as a device, with local storage, localization and
            // the browser component.
            Server(Scene<LocalStorageComponent>() + ", " +
                $"\"LocalizationFormatterComponent\": {{ \"$type\": \"Ixtarex.Engine.LocalizationFormatterComponent\", \"TablesLocation\": \"{dir}\", \"SupportedLanguages\": [\"en\"] }}, " +
                Scene<LocalizationComponent>() + ", " + Scene<BrowserComponent>(), play: true, isServer: false);
            var browser = OnServer(w => w.Browser);
            var opened = 0;
            // The count is expected to stay at 1, so opening several pages must not start the
            // in-game browser again.
            browser.IgbStarted += () => opened++;
            // Reads the page through the component's native handle (INativeReference.Self).
            string Page() => Marshal.PtrToStringAnsi(BrowserStandIn_GetPage(((INativeReference)browser).Self));

            // Opening an anonymous session is what lets the marketing site be located, so the
            // browser's initialization is awaited only after it.
            Assert.True(await Call(() => OnServer(w => w.Authentication).OpenAnonymousSession(default)));
            Until(() => browser.IsInGameBrowserInitialized);
            Assert.Equal(standIn.Server.Url, browser.MarketingUrl);
            OnServer(w => { browser.ShowCustomerCare(); return 0; });
            Assert.Equal(standIn.Server.Url + "customer_care", Page());
            // The ban type is passed as its integer value in the ban_type query parameter.
            await Call(() => browser.ShowCustomerCareWithBanType(default, BanType.Total));
            Assert.Equal(standIn.Server.Url + "customer_care?ban_type=" + (int)BanType.Total, Page());
            // A watch link with v=abc123&t=5 must become the embed page for abc123; the t
            // parameter is dropped.
            OnServer(w => { browser.OpenUrl("https://www.youtube.com/watch?v=abc123&t=5"); return 0; });
            Assert.Equal("https://www.youtube.com/embed/abc123", Page());
            Assert.Equal(1, opened);
        }

        /// <summary>
        /// Returns, as an ANSI string pointer, the last hit the native tracking side received.
        /// </summary>
        [DllImport("nativeengine")]
        static extern IntPtr TrackingHitsStandIn_GetLastHit();

        // The device's tracking reports its sign-in and its transfer codes to the host's tracker;
        // its hits reach the native side with the located marketing site, at launch and on resume.
        [Fact]
        public async Task E22_TheDeviceTracksItsSignInAndTransferCodesAndSendsItsLaunchAndResumeHits()
        {
            Server(Scene<LocalStorageComponent>() + ", " +
                $"\"LocalizationFormatterComponent\": {{ \"$type\": \"Ixtarex.Engine.LocalizationFormatterComponent\", \"TablesLocation\": \"{dir}\", \"SupportedLanguages\": [\"en\"] }}, " +
                Scene<LocalizationComponent>() + ", " + Scene<BrowserComponent>() + ", " + Scene<GameTracking>() + ", " + Scene<TrackingHitsComponent>(), play: true, isServer: false);
            var authentication = OnServer(w => w.Authentication);
            // TrackingManager.Events is shared by all tests, so only events added after this count
            // are checked.
            var before = TrackingManager.Events.Count;
            string LastHit() => Marshal.PtrToStringAnsi(TrackingHitsStandIn_GetLastHit());

            Assert.True(await Call(() => authentication.OpenAnonymousSession(default)));
            var code = await Call(() => authentication.GetTransferCode(default));
            // Each event is turned into "id data" so whole records can be matched as exact
            // strings, including key order and the empty reason.
            var tracked = TrackingManager.Events.Skip(before).Select(e => e.Id + " " + e.Data).ToArray();
            Assert.Contains("0 {\"type\":\"LOGIN_TRACKER\",\"status\":\"SUCCESS\",\"reason\":\"\"}", tracked);
            // The transfer code that was returned must appear as target_id, which links the
            // tracked event to this very call.
            Assert.Contains("220847 {\"target_id\":\"" + code.Code + "\",\"action\":220848,\"http_status\":0}", tracked);
            // The launch hit carries the located marketing URL as its last word, after a space.
            Until(() => LastHit().StartsWith("launched "));
            Assert.EndsWith(" " + standIn.Server.Url, LastHit());
            // Regaining focus must produce a resumed hit after the launch hit.
            app.OnAppFocusGained();
            Until(() => LastHit().StartsWith("resumed "));
        }

        [DllImport("nativeengine")]
        static extern int CrashlyticsStandIn_GetExceptionCount();

        [DllImport("nativeengine")]
        static extern IntPtr CrashlyticsStandIn_GetException(int index);

        /// <summary>
        /// The GUID makes the message unique, so this report can be picked out among every report
        /// the native side has collected, including ones from other tests.
        /// </summary>
        static void Fail() => throw new InvalidOperationException("crash " + Guid.NewGuid());

        // An exception the program logs reaches the crash reporter with the frames of its stack.
        [Fact]
        public void E22_TheCrashReporterRecordsALoggedExceptionWithItsStack()
        {
            // Throwing and catching gives the exception a real stack whose top frame is Fail.
            var failure = Record.Exception(Fail);
            Ixtarex.Logs.Log.Error("it broke", exception: failure);

            // Reads every stored report by index, from 0 up to the native count.
            var reports = Enumerable.Range(0, CrashlyticsStandIn_GetExceptionCount()).Select(i => Marshal.PtrToStringAnsi(CrashlyticsStandIn_GetException(i)));
            var lines = reports.First(r => r.Contains(failure.Message)).Split('\n');
            Assert.Equal("System.InvalidOperationException: " + failure.Message, lines[0]);
            // The first frame line must name Fail in the form "  at Type.Method() in file".
            Assert.StartsWith("  at Ixtarex.Tests.Engine.ServicesTests.Fail() in ", lines[1]);
            // StackTrace with true carries file and line details where debug symbols exist; the
            // report's frame must end with that same line number.
            Assert.EndsWith("ServicesMoreTests.cs:" + new System.Diagnostics.StackTrace(failure, true).GetFrame(0).GetFileLineNumber(), lines[1]);
        }

        [DllImport("nativeengine")]
        static extern void QAAutomationStandIn_Ask(string methodName);

        [DllImport("nativeengine")]
        static extern IntPtr QAAutomationStandIn_GetMethodInfoData();

        // Once a level has loaded, the QA tool's questions are answered by the component's method
        // of that name: the game's name, and the lists it asks the game to fill.
        [Fact]
        public void E23_TheQaToolsQuestionsAreAnsweredByTheMethodsTheyName()
        {
            Server(Scene<QAAutomationComponent>(), play: true, isServer: false);
            var qa = OnServer(w => w.QAAutomation);
            var populated = 0;
            // Counts raised events, so the second question can be checked by its side effect.
            qa.PopulateNotificationListEvent += () => populated++;
            // A minimal level file; the questions are asked only after this level has been loaded.
            var level = Path.Combine(dir, "Menu.level");
            File.WriteAllText(level, "{ \"$type\": \"Ixtarex.Engine.GameObject\" }");
            OnServer(w => { w.LoadLevel(LevelArguments.FromFile(level)); return 0; });

            QAAutomationStandIn_Ask("GetGeneralInfo");
            // Polls until the native side holds an answer, since the question is handled
            // asynchronously.
            Until(() => QAAutomationStandIn_GetMethodInfoData() != IntPtr.Zero);
            // The answer is compared as exact text, spacing included.
            Assert.Equal("{ \"gameName\" : \"" + app.GameName + "\"}", Marshal.PtrToStringAnsi(QAAutomationStandIn_GetMethodInfoData()));
            QAAutomationStandIn_Ask("PopulateNotificationList");
            Until(() => populated == 1);
        }

        // The info bar shows the frame's render cost (coloured by its limits), the link's round
        // trips and the active bodies, with the level's path; it is removed while disabled.
        [Fact]
        public void E23_TheInfoBarShowsTheFramesCostsAndGoesWhileDisabled()
        {
            // Client and physics components give the RTT and RB fields their sources.
            // DisplayCurrentLevelPath adds the "Current level :" field.
            Server(Scene<ClientComponent>() + ", " + Scene<PhysicsComponent>() + ", " +
                $"\"ShownInfoBar\": {{ \"$type\": \"{typeof(ShownInfoBar).FullName}\", \"DisplayCurrentLevelPath\": true }}", play: true, isServer: false);
            var bar = OnServer(w => w.Root.GetChildByName("Scene Components").GetComponent<ShownInfoBar>());
            // The first entry is the add; entries after it are updates. Only the first update is
            // checked.
            Until(() => bar.Shown.Count >= 3);
            Assert.Equal("add", bar.Shown.First().Text);
            var (color, text) = bar.Shown.ElementAt(1);
            // Everything but FPS and DT must be zero here. The path after "Current level :" must
            // be empty.
            var shown = System.Text.RegularExpressions.Regex.Match(text, "^Cost: 0 Draw Calls: 0 Triangles: 0 FPS: (\\d+) DT: (\\d+) RTT: 0 AP RTT: 0 RB: 0 Current level : $");
            Assert.True(shown.Success, text);
            // DT must equal 1000 divided by FPS in integer division; for example, FPS 60 gives DT
            // 16.
            Assert.Equal(1000 / int.Parse(shown.Groups[1].Value), int.Parse(shown.Groups[2].Value));
            // With zero cost the background colour is expected to be Grey.
            Assert.Equal(Color.Grey, color);

            // The next line reads the queue right away, so the removal must happen within this
            // call.
            OnServer(w => bar.Enabled = false);
            Assert.Equal("remove 7", bar.Shown.Last().Text);
        }

        // The player's cheat profile is a protected section of their profile.
        [Fact]
        public async Task E23_APlayersCheatProfileIsSavedProtected()
        {
            string visibility = null;
            // Records each call's visibility parameter and keeps the last one that was given.
            standIn.Server.Answered += call => visibility = call.Param("visibility") ?? visibility;
            // The section is saved under this session; the second sign-in below reads it back from
            // the server, not from memory.
            var cheats = await (await standIn.SignIn("ann")).GetService<StorageService>().GetProfile().GetCheaterProfile<CheatSection>(default);
            cheats.JsonProfile[CheatSection.PlayerReportsKey] = 2;
            await cheats.Save(default);

            var again = await (await standIn.SignIn("ann")).GetService<StorageService>().GetProfile().GetCheaterProfile<CheatSection>(default);
            Assert.Equal(2, (int)again.JsonProfile[CheatSection.PlayerReportsKey]);
            Assert.Equal("protected", visibility);
        }

        // The credits: the lines of the credits table, then those of the credits page, whose text
        // between the tags takes the game's values; a broken tag ends them.
        [Fact]
        public async Task E23_TheCreditsListTheTableAndThePageWithTheGamesValues()
        {
            // The credits table for English, in the directory the formatter reads its tables from.
            File.WriteAllText(Path.Combine(dir, "en_credits.json"), "[{\"Id\":\"Lead\",\"Text\":\"Made by Ann\"}]");
            var page = Path.Combine(dir, "Credits.html");
            // The third line's closing tag lacks its ">", so it and every line after it must be
            // left out.
            File.WriteAllText(page, "<h1>{gamename}</h1>\n<p>Client {clientid}</p>\n<b>broken</b\n<p>never</p>");
            // The formatter reads tables from dir with a trailing "/" and uses ":" as the
            // numbered-string separator.
            Server(Scene<LocalStorageComponent>() + ", " +
                $"\"LocalizationFormatterComponent\": {{ \"$type\": \"Ixtarex.Engine.LocalizationFormatterComponent\", \"TablesLocation\": \"{dir}/\", \"NumberedStringSeparator\": \":\", \"SupportedLanguages\": [\"en\"] }}, " +
                Scene<LocalizationComponent>() + ", " + Scene<ProfileManager>() + ", " +
                $"\"CreditsComponent\": {{ \"$type\": \"Ixtarex.Engine.CreditsComponent\", \"ReadCreditsTableId\": true, \"CreditsHtmlFile\": \"{page}\" }}", play: true, isServer: false);
            Assert.True(await Call(() => OnServer(w => w.Authentication).OpenAnonymousSession(default)));
            var credits = OnServer(w => w.Credits.GetCredits());
            // Table lines come first. In each page line, the text between the tags is wrapped in a
            // font element with an empty face and has {gamename} and {clientid} replaced by the
            // game's values.
            Assert.Equal(new[] { "Made by Ann", $"<h1><font face=''>{app.GameName}</font></h1>", $"<p><font face=''>Client {app.ClientId}</font></p>" }, credits);
        }
    }

    // The device's events, in the program started for a device (not headless) on a level of its
    // own: sounds muted while the app is out of focus, the keyboard's place on the screen, and the
    // text typed into an e-mail alert.
    [Collection("engine start")]
    public class DeviceEventTests
    {
        /// <summary>
        /// U1 marshals the result as a one-byte boolean on the native side.
        /// </summary>
        [DllImport("nativeengine")]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool DeviceEventDispatcherStandIn_EnterText(string text);

        [DllImport("nativeengine")]
        static extern void DeviceEventDispatcherStandIn_Keyboard([MarshalAs(UnmanagedType.U1)] bool show, int screenWidth, int screenHeight, int x, int y, int width, int height);

        [Fact]
        public async Task E23_TheDevicesEventsReachTheGame()
        {
            // A unique name in the temp folder keeps runs from sharing a level file; the finally
            // block deletes it.
            var level = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N") + ".level");
            // The level is written with single quotes for readability and turned into valid JSON
            // by replacing them with double quotes.
            File.WriteAllText(level, "{ '$type': 'Ixtarex.Engine.GameObject', 'Level Components': { '$type': 'Ixtarex.Engine.GameObject', 'DeviceEventDispatcherComponent': { '$type': 'Ixtarex.Engine.DeviceEventDispatcherComponent' } } }".Replace('\'', '"'));
            // Starts a full app on this level; it is stopped in the finally block even when an
            // assertion fails.
            var app = StartTests.Start("level=" + level);
            try
            {
                DeviceEventDispatcherComponent dispatcher = null;
                // Polls on the app thread until the dispatcher exists, keeping the found instance
                // in dispatcher.
                StartTests.Until(() => (dispatcher = StartTests.OnAppThread(app, w => w.DeviceEventDispatcher)) != null);
                KeyboardEventArgs keyboard = null;
                dispatcher.KeyboardWillShow += (_, e) => keyboard = e;

                app.OnAppFocusLost();
                Assert.True(VoxManager.SoundsMuted);
                app.OnAppFocusGained();
                Assert.False(VoxManager.SoundsMuted);
                // The keyboard's top edge at y 360 on a 720-high screen gives a ratio of 360/720 =
                // 0.5.
                DeviceEventDispatcherStandIn_Keyboard(true, 1280, 720, 0, 360, 1280, 360);
                Assert.Equal(0.5f, keyboard.KeyboardYRatio);
                // ShowEmailAlert runs on the app thread and gives back a task that completes with
                // the text typed into the alert.
                var email = StartTests.OnAppThread(app, w => dispatcher.ShowEmailAlert());
                // Entering text must be accepted, which completes the pending email task with that
                // text.
                Assert.True(DeviceEventDispatcherStandIn_EnterText("ann@example.com"));
                Assert.Equal("ann@example.com", await email);
            }
            finally
            {
                StartTests.Stop(app);
                File.Delete(level);
            }
        }
    }

    public partial class ConnectionTests
    {
        [DllImport("nativeengine")]
        static extern void PopUpsStandIn_Redirect(string redirection);

        // A pop-up action that the game server's CRM picks is shown on the player's device; the
        // player's "iap:" link there reaches the store, which answers unpaid.
        [Fact]
        public async Task E20_APopupActionReachesTheDeviceAndItsIapLinkTheStore()
        {
            // The action is a pop-up tied to the level_up pointcut, with frequency 1 and an empty
            // limit list.
            standIn.Server.Configs.Configuration = JObject.Parse(@"{ 'pointcut_actions': [ { 'id': 'offer', 'type': 'popup', 'popup_id': 'gems_offer',
                'frequency': 1, 'pointcuts': [ { 'name': 'level_up' } ], 'limit': [] } ] }");
            // Returns the pop-ups component on the client and the matching object on the server,
            // with CRM, pop-ups and store components created.
            var (popups, onServer) = await Crm<PopUpsComponent>("'CRMComponent': { '$type': 'Ixtarex.Engine.CRMComponent' }, 'PopUpsComponent': { '$type': 'Ixtarex.Engine.PopUpsComponent' }, 'IapStoreComponent': { '$type': 'Ixtarex.Engine.IapStoreComponent' }".Replace('\'', '"'));
            var store = On(client, () => popups.GetComponent<IapStoreComponent>());
            // The store must be initialized before a purchase link can reach it.
            StartTests.Until(() => store.IsInitialized);
            var shown = 0;
            // Nullable, so the wait below can tell that no result has arrived yet.
            IapStoreComponent.PurchaseResult? failed = null;
            popups.PopupShown += (_, animated) => shown++;
            store.PurchaseFailed += (_, e) => failed = e.Result;

            // Levelling up on the server's CRM fires the level_up pointcut that triggers the
            // configured pop-up.
            On(server, () => { onServer.GetComponent<CRMComponent>().LevelUp(2); return 0; });
            StartTests.Until(() => shown == 1);
            // The "iap:" redirection from the shown pop-up is what sends the purchase to the
            // store.
            PopUpsStandIn_Redirect("iap:gems_pack_1");
            StartTests.Until(() => failed != null);
            // The store must end the purchase as Canceled, reported through PurchaseFailed.
            Assert.Equal(IapStoreComponent.PurchaseResult.Canceled, failed);
        }
    }
}
