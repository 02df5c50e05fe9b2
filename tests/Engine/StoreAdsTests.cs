/*
 * Tests the in-app stores, the ad network and local and remote notifications, split over two
 * partial test classes. ServicesTests uses Device to build a client-only world: it loads the scene
 * components, signs in anonymously, marks the launch pointcut as already sent, and creates the
 * player's profile object with whatever components the test adds. ConnectionTests uses Crm to link
 * a device to its game server and to make the player's CRM object on both sides, returning once
 * both are initialized. Store tests turn on the paid flag of the native store only around a single
 * purchase, and turn it off again in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Game;
using Ixtarex.Engine;
using Ixtarex.OnlinePlatform;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixtarex.Tests.Engine
{
    // The store and the ad network on the device's own (client) world, signed in anonymously.
    public partial class ServicesTests
    {
        /// <summary>
        /// Returns the anonymous session that owns the new profile object. userComponents is raw
        /// JSON member text, appended after the "Profile" entry inside the template's object.
        /// </summary>
        async Task<Session> Device(string userComponents)
        {
            // play: true starts the world and isServer: false makes it a client world. The
            // localization formatter reads its tables from the test directory dir and supports
            // English only.
            Server(Scene<CommanderComponent>() + ", " + Scene<LocalStorageComponent>() + ", " + Scene<TemporaryCacheComponent>() + ", " + Scene<ClientComponent>() + ", " +
                $"\"LocalizationFormatterComponent\": {{ \"$type\": \"Ixtarex.Engine.LocalizationFormatterComponent\", \"TablesLocation\": \"{dir}\", \"SupportedLanguages\": [\"en\"] }}, " +
                Scene<LocalizationComponent>() + ", " + Scene<ProfileManager>() + ", " + Scene<CrmManager>(), play: true, isServer: false);
            // The anonymous session has to be open before the user object is made, because the
            // object is bound to authentication.Session.
            var authentication = OnServer(w => w.Authentication);
            Assert.True(await Call(() => authentication.OpenAnonymousSession(default)));
            // The launch pointcut of this app run was sent already.
            OnServer(w => { w.TemporaryCache.SetData("crm.launched", true); return 0; });
            var template = Template("Profile.tx", $"\"Profile\": {{ \"$type\": \"{typeof(GameProfile).FullName}\" }}, " + userComponents);
            OnServer(w => UserObject(w.Root, template, "me", authentication.Session));
            return authentication.Session;
        }

        [Fact]
        public async Task E21_APurchaseAtTheUnpaidStoreEndsCancelledAndGrantsNothing()
        {
            // The native store has not been set to paid here, so it refuses the purchase.
            var me = await Device(Scene<CRMComponent>() + ", " + Scene<PopUpsComponent>() + ", " + Scene<IapStoreComponent>());
            // The store is up once its native side is; the game server's clock comes later, with the link.
            IapStoreComponent store = null;
            // The store is chosen by its owning session and by a non-zero native handle, since a
            // component whose native side is not up yet cannot buy. Until keeps polling until the
            // assignment inside the lambda is non-null.
            Until(() => (store = OnServer(w => Find<IapStoreComponent>(w.Root).FirstOrDefault(c => c.Session == me && ((INativeReference)c).Self != IntPtr.Zero))) != null);
            // failed is nullable, so if PurchaseFailed is never raised it stays null and the
            // Canceled assertion fails.
            IapStoreComponent.PurchaseResult? failed = null;
            var completed = 0;
            // Both handlers are attached before BuyItem runs, so events raised during the purchase
            // are caught.
            store.PurchaseFailed += (_, e) => failed = e.Result;
            store.PurchaseCompleted += (_, e) => completed++;

            // The refusal reaches the caller as PurchaseCanceledException and is also reported
            // through PurchaseFailed with Canceled; PurchaseCompleted must not fire at all.
            await Assert.ThrowsAsync<IapStoreComponent.PurchaseCanceledException>(() => Call(() => store.BuyItem("gems_pack_1", default)));
            Assert.Equal(IapStoreComponent.PurchaseResult.Canceled, failed);
            Assert.Equal(0, completed);
        }

        // A second request for the item being bought joins that purchase; when its caller gives
        // up, every caller waiting on the purchase is released as cancelled.
        [Fact]
        public async Task APurchaseJoinedByACallerWhoGivesUpReleasesEveryCallerCancelled()
        {
            var me = await Device(Scene<CRMComponent>() + ", " + Scene<PopUpsComponent>() + ", " + Scene<IapStoreComponent>());
            IapStoreComponent store = null;
            Until(() => (store = OnServer(w => Find<IapStoreComponent>(w.Root).FirstOrDefault(c => c.Session == me && ((INativeReference)c).Self != IntPtr.Zero))) != null);

            // Both BuyItem calls run inside one callback, so the second request reaches the store
            // while the first is still pending and joins it.
            var (first, second) = OnServer(w =>
            {
                // This first request uses the default token, so the only thing that can cancel it
                // is the joined caller giving up.
                var buying = store.BuyItem("gems_pack_1", default);
                var gaveUp = new System.Threading.CancellationTokenSource();
                var joined = store.BuyItem("gems_pack_1", gaveUp.Token);
                // Cancelling right after joining must release both tasks, including the one that
                // never had a token of its own.
                gaveUp.Cancel();
                return (buying, joined);
            });
            // ThrowsAnyAsync accepts OperationCanceledException or any type derived from it.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => second);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);
        }

        [Fact]
        public void E19_LocalNotificationsArriveAfterTheirDelayUnlessCancelled()
        {
            // The device is not yet linked to its game server.
            Server("\"ClientComponent\": { \"$type\": \"Ixtarex.Engine.ClientComponent\", \"DefaultServerId\": \"game\", \"Links\": [ { \"$type\": \"Ixtarex.Engine.ClientLink\", \"Id\": \"game\" } ] }, " +
                Scene<NotificationComponent>(), play: true, isServer: false);
            var notifications = OnServer(w => w.Root.GetChildByName("Scene Components").GetComponent<NotificationComponent>());
            var received = new ConcurrentQueue<string>();
            // Each arrival is recorded as type, a space, then message. The expected "Local come
            // back" shows the received type is "Local", not the scheduled "daily".
            notifications.NotificationReceived += (_, n) => received.Enqueue(n.Type + " " + n.Message);

            OnServer(w =>
            {
                notifications.ScheduleLocalNotification(new NotificationSettings { Type = "daily", Message = "come back", Delay = TimeSpan.FromSeconds(1) });
                notifications.ScheduleLocalNotification(new NotificationSettings { Type = "weekly", Message = "we miss you", Delay = TimeSpan.FromSeconds(1) });
                notifications.CancelLocalNotification("weekly");
                return 0;
            });
            Until(() => received.Any());
            // After the first arrival the test waits another 500 ms, so a "weekly" that had not
            // been cancelled would have arrived before the assertion.
            System.Threading.Thread.Sleep(500);
            Assert.Equal(new[] { "Local come back" }, received);
        }

        [Fact]
        public async Task E19_TheNotificationTableInThePlayersDatabaseEnablesAndDisablesKeys()
        {
            var table = Path.Combine(dir, "Notifications.json");
            // Three entries: "daily" is enabled with no localization id; "clan" is enabled,
            // matches keys through the regex ^clan_ and has its own localization id; "weekly" is
            // disabled.
            File.WriteAllText(table, @"{ 'PushNotifications': [ { 'Id': 'daily', 'Enabled': true },
                { 'Id': 'clan', 'Enabled': true, 'Regex': '^clan_', 'LocalizationId': 'PN.clan_news' }, { 'Id': 'weekly', 'Enabled': false } ] }");
            Server("");
            // "ann" signs in against the test's online service, and her player object then loads
            // the table through the notification authority.
            var ann = await standIn.SignIn("ann");
            var template = Template("Player.tx", $"\"Authority\": {{ \"$type\": \"{typeof(NotificationAuthorityComponent).FullName}\", \"DatabasePath\": \"{table}\" }}");
            OnServer(w => UserObject(w.Root, template, "ann", ann));
            var authority = UserComponent<NotificationAuthorityComponent>(ann);

            // The assertions wait for the ready checkpoint, which is cancelled if it has not
            // unlocked within 20 seconds.
            await authority.ReadyEventCheckPoint.WaitForUnlock(new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
            Assert.True(authority.IsEnabled("daily"));
            // "clan_war" has no entry of its own; it is enabled through the ^clan_ regex and gets
            // that entry's "PN.clan_news". "monthly" has no entry and matches no regex, so it
            // reads as disabled. "daily" has no LocalizationId and gets "PN.daily".
            Assert.True(authority.IsEnabled("clan_war"));
            Assert.False(authority.IsEnabled("weekly"));
            Assert.False(authority.IsEnabled("monthly"));
            Assert.Equal("PN.daily", authority.GetLocalizationID("daily"));
            Assert.Equal("PN.clan_news", authority.GetLocalizationID("clan_war"));
        }
    }
}

namespace Ixtarex.Tests.Engine
{
    // The store, ads and push on a device connected to its game server.
    public partial class ConnectionTests
    {
        /// <summary>
        /// Native test hooks in nativeengine with the Cdecl convention. Each bool is marshalled as
        /// one byte (U1), and SetPaid decides whether the first or the second native store
        /// completes a purchase.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void IapStoreStandIn_SetPaid([MarshalAs(UnmanagedType.U1)] bool paid);

        /// <summary>
        /// Replaces the second store's catalog with the given JSON.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void IapStoreV2StandIn_SetStore(string json);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void IapStoreV2StandIn_SetPaid([MarshalAs(UnmanagedType.U1)] bool paid);

        // The player's CRM object (with the given components) on the device and on its game server,
        // whose profile manager makes the player's profile when the device connects, and whose CRM
        // manager makes the CRM object once that profile loads; the device, signed in, makes its
        // own in the same place before it connects.
        async Task<(T Device, T Server)> Crm<T>(string userComponents, Func<Session, Task> signedIn = null, Action<T> onDevice = null) where T : UserComponentBase
        {
            var crm = Path.Combine(dir, "Crm.tx");
            var profile = Path.Combine(dir, "Profile.tx");
            // The CRM template is a GameObject holding the caller's components. The profile
            // template holds only a GameProfile.
            File.WriteAllText(crm, "{ \"$type\": \"Ixtarex.Engine.GameObject\", " + userComponents + " }");
            File.WriteAllText(profile, $"{{ \"$type\": \"Ixtarex.Engine.GameObject\", \"Profile\": {{ \"$type\": \"{typeof(GameProfile).FullName}\" }} }}");
            // Wraps ServicesTests.UserObject and returns the component T of the object it makes.
            T Made(GameObject parent, string template, string name, Session session) => ServicesTests.UserObject(parent, template, name, session).GetComponent<T>();
            T device = null;
            await Connect($"'TemporaryCacheComponent': {{ '$type': 'Ixtarex.Engine.TemporaryCacheComponent' }}, 'ProfileManager': {{ '$type': '{typeof(ProfileManager).FullName}', 'UserObjectTemplate': '{profile}' }}, " +
                $"'CrmManager': {{ '$type': 'Ixtarex.Engine.CrmManager', 'UserObjectTemplate': '{crm}' }}", async me =>
                {
                    // signedIn lets a test write the player's profile sections before the game
                    // server loads them.
                    if (signedIn != null)
                        await signedIn(me);
                    device = On(client, () =>
                    {
                        var components = client.Root.GetChildByName("Level Components");
                        var mine = Made(components.AddGameObject(null, "CRM"), crm, me.FedId, me);
                        // onDevice runs before the object initializes, so handlers it attaches
                        // also catch events raised during start-up, such as the initial grants.
                        onDevice?.Invoke(mine);
                        return mine;
                    });
                });
            Session session = null;
            // Waits until the server's only connection has a session, whose FedId names the
            // server-side CRM object.
            StartTests.Until(() => (session = On(server, () => server.Server.Connections.Single().Session)) != null);
            // The program's main world plays its own level, so the device sends its remote calls.
            var main = Path.Combine(dir, "Main.level");
            File.WriteAllText(main, @"{ ""$type"": ""Ixtarex.Engine.GameObject"" }");
            On(app.World, () => { app.World.LoadLevel(LevelArguments.FromFile(main)); return 0; });
            StartTests.Until(() => On(app.World, () => app.World.IsRunning));
            T onServer = null;
            // The null-conditional lookups keep polling while the CRM parent or the player's
            // object does not exist yet. The loop also waits for the server's component to be
            // initialized, not just present.
            StartTests.Until(() => (onServer = On(server, () => server.Root.GetChildByName("Level Components").GetChildByName("CRM")?.GetChildByName(session.FedId)?.GetComponent<T>())) != null && onServer.IsInitialized);
            StartTests.Until(() => On(client, () => device.IsInitialized));
            return (device, onServer);
        }

        // The second store queues each purchase as a transaction the device polls: the unpaid store
        // refuses it and nothing is granted; a paid one is completed and the game server's diff of
        // the player's "inventory" section is what the device is granted.
        [Fact]
        public async Task E21_TheSecondStoresTransactionsGrantOnlyWhatTheServersInventoryGained()
        {
            // A catalog with a single visible price, "gems_pack", which gives 5 "gem" through one
            // googleplay IAP billing method. Replace swaps the single quotes for double quotes to
            // make strict JSON.
            IapStoreV2StandIn_SetStore(@"{ 'prices': [ { '_id': 'gems_pack', 'hidden': false, 'item': 'gem', 'quantity': 5,
                'billing_methods': [ { 'name': 'googleplay', 'type': 'iap', 'price': 0.99 } ] } ] }".Replace('\'', '"'));
            IapStoreComponentV2.InventorySection section = null;
            Session player = null;
            var granted = new ConcurrentQueue<string>();
            var failed = new ConcurrentQueue<IapStoreComponentV2.PurchaseResult>();
            var (store, onServer) = await Crm<IapStoreComponentV2>("'CRMComponent': { '$type': 'Ixtarex.Engine.CRMComponent' }, 'IapStoreComponentV2': { '$type': 'Ixtarex.Engine.IapStoreComponentV2', 'RetryTimeThreshold': [0, 0] }".Replace('\'', '"'),
                session =>
                {
                    player = session;
                    section = session.GetService<StorageService>().GetProfile().GetProfileSection<IapStoreComponentV2.InventorySection>("inventory");
                    // The player starts with 1 gem, saved before the server loads the profile.
                    section.JsonProfile["gem"] = 1;
                    return section.Save(default);
                },
                device =>
                {
                    // Each diff is flattened to key plus value, with entries joined by commas. For
                    // example, {gem: 1} becomes "gem1".
                    device.PurchaseCompleted += (_, diff) => granted.Enqueue(string.Join(",", diff.Select(x => x.Key + x.Value)));
                    device.PurchaseFailed += (_, result) => failed.Enqueue(result);
                });
            // The game hands the server's store the player's data once their profile is in.
            var profile = On(server, () => server.Profile.GetUserComponent<GameProfile>(player.FedId));
            // The server's store gets the player's CRM standard data from their GameProfile, and
            // its first diff grants the whole starting inventory, "gem1".
            await On(server, () => onServer.InitAsync(profile.CrmStandardData, default));
            // Purchases wait until the device's native store library is also present.
            StartTests.Until(() => granted.Contains("gem1") && On(client, () => store.IapStoreFromLib) != null);

            // BuyItem returns true even though the store is unpaid, because it only queues the
            // transaction; the refusal comes later through PurchaseFailed as Unavailable.
            Assert.True(await On(client, () => store.BuyItem("gems_pack", default)));
            StartTests.Until(() => failed.Any());
            Assert.Equal(IapStoreComponentV2.PurchaseResult.Unavailable, failed.Single());
            // The inventory is raised from 1 to 6 gems before the paid purchase, so the server's
            // diff is 6 − 1 = 5 and the device is granted "gem5".
            section.JsonProfile["gem"] = 6;
            await section.Save(default);
            IapStoreV2StandIn_SetPaid(true);
            try
            {
                Assert.True(await On(client, () => store.BuyItem("gems_pack", default)));
                StartTests.Until(() => granted.Count == 2);
            }
            finally
            {
                // The store is reset to unpaid even if the purchase fails, so later tests see an
                // unpaid store.
                IapStoreV2StandIn_SetPaid(false);
            }
            Assert.Equal(new[] { "gem1", "gem5" }, granted);
            // The paid purchase adds no second failure.
            Assert.Single(failed);
        }

        // The server's CRM asks the device's ads for an interstitial, which the ad network has not;
        // rewards come only from the ad items ("ads_" keys) of the player's "_inventory" section,
        // as the game server's diff of it at start.
        [Fact]
        public async Task E21_TheCrmsAdFindsNoneAndRewardsFollowTheServersAdsInventory()
        {
            // One CRM action, "ad": it shows an ad at ads location "level_end" on each level_up
            // pointcut (frequency 1) and has no limits.
            standIn.Server.Configs.Configuration = JObject.Parse(@"{ 'pointcut_actions': [ { 'id': 'ad', 'type': 'show_ad', 'frequency': 1,
                'pointcuts': [ { 'name': 'level_up', 'action_args': { 'ads_location': 'level_end' } } ], 'limit': [] } ] }");
            var rewards = new ConcurrentQueue<AdsComponent.RewardReceivedArgs>();
            var errors = new ConcurrentQueue<AdsComponent.AdType>();
            var (ads, onServer) = await Crm<AdsComponent>("'CRMComponent': { '$type': 'Ixtarex.Engine.CRMComponent' }, 'AdsComponent': { '$type': 'Ixtarex.Engine.AdsComponent' }".Replace('\'', '"'),
                async session =>
                {
                    // The ad network's server granted gems for an ad watched earlier.
                    var section = session.GetService<StorageService>().GetProfile().GetProfileSection<AdsComponent.AdsInventorySection>("_inventory");
                    // Only the "ads_" key counts. The expected reward is {gems: 3}, so "ads_gems"
                    // = 3 is granted under "gems", while the plain "gems" = 7 is ignored.
                    section.JsonProfile["ads_gems"] = 3;
                    section.JsonProfile["gems"] = 7;
                    await section.Save(default);
                },
                device =>
                {
                    device.RewardReceived += (_, e) => rewards.Enqueue(e);
                    device.AdError += (_, e) => errors.Enqueue(e.AdType);
                });
            // The ads manager starts once the player's age is known.
            Assert.Equal(AdsComponent.AgeSetResult.Success, await On(client, () => ads.SetAgeAndGender(30, "female", default)));

            var crm = On(server, () => onServer.GetComponent<CRMComponent>());
            // LevelUp(2) fires the level_up pointcut. Its show_ad action asks the device for an
            // interstitial, which arrives as AdError with type Interstitial.
            On(server, () => { crm.LevelUp(2); return 0; });
            StartTests.Until(() => errors.Any());
            Assert.Equal(AdsComponent.AdType.Interstitial, errors.Single());
            // Exactly one reward, marked IsInit, granted from the start-up diff rather than from
            // an ad watched in this test.
            var reward = Assert.Single(rewards);
            Assert.True(reward.IsInit);
            Assert.Equal(new[] { "gems" }, reward.Diff.Keys);
            Assert.Equal(3, reward.Diff["gems"]);
        }

        // With the IAP check set, the device checks its app receipt before its handshake, and its
        // game server admits it only once the receipt's server has marked the installation
        // verified; each mark serves one handshake.
        [Fact]
        public async Task E21_WithTheIapCheckTheServerAdmitsOnlyAnInstallationVerifiedByItsReceipt()
        {
            // Load runs before PerformIapCheck is set to true, and the flag is cleared in finally
            // so later tests connect without the check.
            Load();
            app.Args.PerformIapCheck = true;
            try
            {
                // Each call makes a new link with the given id, makes it current and connects in
                // embedded mode. It returns the connection's state, or null if the link got no
                // connection.
                async Task<Connection.ConnectionState?> Link(string id)
                {
                    var link = On(client, () => new ClientLink(client.Client, id));
                    link.Settings.ClientMode = ClientComponent.ClientMode.Embedded;
                    // A refused handshake is not answered: the device gives up after this long.
                    link.Settings.DefaultControlRequestTimeout = 5000;
                    await On(client, () => { client.Client.Links.Add(link); client.Client.CurrentServerId = id; return client.Client.Connect(link, default); });
                    return link.Connection?.State;
                }
                // The first link has no verified installation, so it must not open.
                Assert.NotEqual(Connection.ConnectionState.Opened, await Link("first"));
                var storage = On(client, () => client.Authentication.Session).GetService<StorageService>();
                // Marks this player's installation as verified (result 1) in their profile field.
                await storage.SetProfileField("install_verified_status", "{ \"result\": 1 }", default);
                Assert.Equal(Connection.ConnectionState.Opened, await Link("second"));
                // Reading the field after the second handshake fails, which shows the admitted
                // handshake consumed the mark; another link would need a new one.
                await Assert.ThrowsAsync<OnlineRequestFailedException>(() => storage.GetProfileField("install_verified_status", default));
            }
            finally
            {
                app.Args.PerformIapCheck = false;
            }
        }

        // The store's own server puts the purchase into the player's "inventory" section; the
        // game server's diff of that section is what the device is granted.
        [Fact]
        public async Task E21_APaidPurchaseGrantsWhatTheServersProfileGained()
        {
            // The player owns one gem when the game server loads their store.
            IapStoreComponent.InventorySection section = null;
            Session player = null;
            var (store, _) = await Crm<IapStoreComponent>("'CRMComponent': { '$type': 'Ixtarex.Engine.CRMComponent' }, 'PopUpsComponent': { '$type': 'Ixtarex.Engine.PopUpsComponent' }, 'IapStoreComponent': { '$type': 'Ixtarex.Engine.IapStoreComponent' }".Replace('\'', '"'),
                session =>
                {
                    player = session;
                    section = session.GetService<StorageService>().GetProfile().GetProfileSection<IapStoreComponent.InventorySection>("inventory");
                    section.JsonProfile["gem"] = 1;
                    return section.Save(default);
                });
            var granted = new ConcurrentQueue<IapStoreComponent.PurchaseCompletedArgs>();
            store.PurchaseCompleted += (_, e) => granted.Enqueue(e);
            var profile = On(server, () => server.Profile.GetUserComponent<GameProfile>(player.FedId));
            // Waits until the server's CRM data shows 1 gem, which fixes the baseline the later
            // diff is taken against.
            StartTests.Until(() => On(server, () => profile.CrmStandardData.Inventory.TryGetValue("gem", out var gems) && gems == 1));
            // Raising the count to 6 before the purchase makes the expected diff 6 − 1 = 5.
            section.JsonProfile["gem"] = 6;
            await section.Save(default);

            IapStoreStandIn_SetPaid(true);
            try
            {
                await On(client, () => store.BuyItem("gems_pack_1", default));
            }
            finally
            {
                IapStoreStandIn_SetPaid(false);
            }
            // The start-up grant is also queued, with IsInit set, so only the non-init event is
            // taken as the purchase.
            StartTests.Until(() => granted.Any(e => !e.IsInit));
            Assert.Equal(5, granted.Single(e => !e.IsInit).Diff["gem"]);
        }

        [Fact]
        public async Task E19_ADeviceRegisteredForRemoteNotificationsGetsWhatTheServerSends()
        {
            var user = Path.Combine(dir, "Messaging.tx");
            // The messaging user object holds a session component, a notification registrar and a
            // notification sender.
            File.WriteAllText(user, @"{ '$type': 'Ixtarex.Engine.GameObject', 'MessagingSessionComponent': { '$type': 'Ixtarex.Engine.MessagingSessionComponent' },
                'NotificationRegistrarComponent': { '$type': 'Ixtarex.Engine.NotificationRegistrarComponent' }, 'NotificationSenderComponent': { '$type': 'Ixtarex.Engine.NotificationSenderComponent' } }".Replace('\'', '"'));
            var registrations = 0;
            string pushed = null;
            // The handler counts calls under "transports" as registrations and captures the
            // "alert_kairos" parameter of each POST to "messages". Interlocked keeps the count
            // atomic if calls are answered on other threads.
            standIn.Server.Answered += call =>
            {
                if (call.Path[0] == "transports")
                    System.Threading.Interlocked.Increment(ref registrations);
                else if (call.Path[0] == "messages" && call.Method == "POST")
                    pushed = call.Param("alert_kairos");
            };
            await Connect("'MessagingManager': { '$type': 'Ixtarex.Engine.MessagingManager', 'UserObjectTemplate': '" + user + "' }");
            var me = On(client, () => client.Authentication.FedId);
            // The device's notification component starts once it is linked to its game server.
            var notifications = On(client, () => client.Root.AddComponent<NotificationComponent>());

            await On(client, () => notifications.RegisterForRemoteNotificationsAsync(default));
            var account = standIn.Server.AccountsByCredential[(string)On(client, () => client.Authentication.AnonymousCredential)];
            StartTests.Until(() => registrations > 0 && standIn.Server.Messages.Endpoints.ContainsKey((account, "gcm")));
            NotificationSenderComponent sender = null;
            // Polls until the server's messaging manager has made this player's sender component.
            StartTests.Until(() => (sender = On(server, () => server.Messaging.GetUserComponent<NotificationSenderComponent>(me))) != null);
            await On(server, () => sender.SendPushNotification(me, "come back"));
            // The device reads its "gcm" messages from the online service rather than waiting on
            // an event.
            var messages = await On(client, () => client.Authentication.Session).GetService<MessagingService>().GetMessaging("gcm").RetrieveMessages(default);
            Assert.Equal("come back", Assert.Single(messages.Messages).Message);
            Assert.Equal("True", pushed);
            // Exactly one registration, so registering made a single transport call.
            Assert.Equal(1, registrations);
        }
    }
}
