/*
 * Runs engine-wide tests against one engine that StartedEngine starts from a small level and that
 * IClassFixture shares among all tests of the class. Tests write their JSON, with single quotes
 * turned into double, into the fixture's folder and touch the world only through Run, which
 * executes on the application thread between frames, while timeouts and task waits stay on the
 * test thread. The helper components and row types at the top are built from those files by their
 * '$type' names. Ticker's static Updates list records the order in which frames reach components,
 * and LoadGate holds a level load until that list shows an update made during loading. Since the
 * engine outlives each test, tests that change static settings or files restore them in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Engine;
using Ixtarex.Templates;
using Ixtarex.Util;
using Xunit;
using static Ixtarex.Engine.TableLoader;

namespace Ixtarex.Tests.Engine
{
    // Counts the frame callbacks a component gets, in the order the world gives them.
    public class Ticker : Component
    {
        /// <summary>
        /// Static, so it gathers entries from every Ticker in the world and across tests; updates
        /// append on the application thread while tests read on theirs, so every access locks the
        /// list itself.
        /// </summary>
        public static readonly List<string> Updates = new List<string>();
        /// <summary>
        /// Constant and Post count OnConstantUpdate and OnPostUpdate calls; the pause test only
        /// checks that both have run.
        /// </summary>
        public int Constant;
        public int Post;
        int level;

        /// <summary>
        /// The setter goes through NotifySet, which the awaited-property test depends on so that a
        /// pending AwaitPredicate sees each new value.
        /// </summary>
        public int Level
        {
            get { return level; }
            set { NotifySet(ref level, value); }
        }

        public override void OnUpdate()
        {
            // For example, a Ticker on "Scene Components" updated during a level load adds
            // "loading Scene Components", the entry LoadGate and the load test look for.
            lock (Updates)
                Updates.Add((World.PlayMode == PlayMode.Loading ? "loading " : "") + GameObject.Name);
        }

        public override void OnConstantUpdate()
        {
            Constant++;
        }

        public override void OnPostUpdate()
        {
            Post++;
        }
    }

    // Holds a level's load, on the loading threads, until the loading frames have updated a
    // scene component.
    public class LoadGate : Component
    {
        /// <summary>
        /// Blocks inside OnCreate until an update made during loading has been recorded, so the
        /// load cannot finish before at least one such update has run; this relies on creation
        /// happening off the application thread, which keeps running frames.
        /// </summary>
        protected override void OnCreate()
        {
            StartTests.Until(() =>
            {
                lock (Ticker.Updates)
                    return Ticker.Updates.Contains("loading Scene Components");
            });
        }
    }

    // Where its object stands when the object is created.
    public class CreatedAt : Component
    {
        public Vector3 Seen;

        protected override void OnCreate()
        {
            // Records the world position during creation, so the asynchronous test can tell
            // whether the requested position was already in place when OnCreate ran.
            Seen = GameObject.WorldPosition;
        }
    }

    // The legacy profiles as a platform that has them picks them (the Android host applies none).
    public class Generation6Profile : LegacyPerformanceProfileComponent
    {
        protected override void SelectPerformanceProfile()
        {
            // Fixes the generation, so a profile file's "Generation6" section is applied over its
            // "shared" one.
            CurrentGeneration = Generation.Generation6;
        }
    }

    // Rows of the test's tables: weapons keyed by name, each referring to its ammo row.
    public class Ammo : GenericElement<string>
    {
        /// <summary>
        /// Rows are matched by this Id, for example "shell" in a reference such as
        /// '&amp;db.ammo=shell'.
        /// </summary>
        public string Id { get; set; }
        public int Damage { get; set; }
    }

    public class Weapon : GenericElement<string>
    {
        public string Id { get; set; }
        /// <summary>
        /// The ammo cell holds a reference to an ammo row, which the loader resolves to that row's
        /// object.
        /// </summary>
        [ColumnName("ammo")]
        public Ammo Ammo { get; set; }
        /// <summary>
        /// A single number such as 3 reads as [3], and a string such as '1,2' reads as [1, 2].
        /// </summary>
        [ColumnName("levels")]
        public List<int> Levels { get; set; }
    }

    // A game's settings, exported to the glue file: its version and its DLC slots.
    public class GlueSettings : AbstractSettingsComponent
    {
        /// <summary>
        /// Each attribute names the JSON glue file and a key path; Slot and PreviousSlot sit under
        /// "dlc". The defaults are the values GameDefinitionComponent must read back.
        /// </summary>
        [ExportSettings(ExporterSettingsComponent.FileType.Json, ExporterSettingsComponent.FileId.Glue, "version")]
        public string Version { get; set; } = "1.0.0";

        [ExportSettings(ExporterSettingsComponent.FileType.Json, ExporterSettingsComponent.FileId.Glue, new[] { "dlc", "slot" })]
        public string Slot { get; set; } = "1.2.0";

        [ExportSettings(ExporterSettingsComponent.FileType.Json, ExporterSettingsComponent.FileId.Glue, new[] { "dlc", "previousSlot" })]
        public string PreviousSlot { get; set; } = "1.1.0";
    }

    // The engine started once from a level of the test's, as the Android host starts it, with a
    // view (pools serve worlds that are not headless).
    public class StartedEngine : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid().ToString("N"));
        public readonly GameApplication App;

        // The level the engine starts with; a load may add objects after its own.
        public const string Level = @"{
                '$type': 'Ixtarex.Engine.GameObject',
                'First': { '$type': 'Ixtarex.Engine.GameObject', 'Ticker': { '$type': 'Ixtarex.Tests.Engine.Ticker' } },
                'Second': {
                    '$type': 'Ixtarex.Engine.GameObject',
                    'LocalPosition': [1, 0, 0],
                    'Ticker': { '$type': 'Ixtarex.Tests.Engine.Ticker' },
                    'Inner': { '$type': 'Ixtarex.Engine.GameObject', 'LocalPosition': [0, 2, 0] }
                }
            }";

        /// <summary>
        /// Writes the level, starts the engine with a "level=" argument, then waits until it plays
        /// and has run more than two frames, so every test begins with the level loaded and frames
        /// running.
        /// </summary>
        public StartedEngine()
        {
            Directory.CreateDirectory(Dir);
            var level = Write("Core.level", Level);
            App = StartTests.Start("level=" + level);
            StartTests.Until(() => Run(w => w.PlayMode == PlayMode.Playing && w.TotalFrames > 2));
        }

        /// <summary>
        /// Every single quote becomes a double quote, so JSON can be written inline with single
        /// quotes, and no text written here can keep a literal apostrophe.
        /// </summary>
        public string Write(string name, string json)
        {
            var path = Path.Combine(Dir, name);
            File.WriteAllText(path, json.Replace('\'', '"'));
            return path;
        }

        // Runs on the application thread, between frames.
        public T Run<T>(Func<World, T> read) => StartTests.OnAppThread(App, read);

        /// <summary>
        /// Wraps the action in a function that returns 0, because Run only takes functions.
        /// </summary>
        public void Run(Action<World> act)
        {
            Run(w =>
            {
                act(w);
                return 0;
            });
        }

        /// <summary>
        /// Stops the application first, then deletes the folder together with everything the tests
        /// wrote.
        /// </summary>
        public void Dispose()
        {
            StartTests.Stop(App);
            Directory.Delete(Dir, true);
        }
    }

    [Collection("engine start")]
    public class CoreJobTests : IClassFixture<StartedEngine>
    {
        readonly StartedEngine engine;

        public CoreJobTests(StartedEngine engine)
        {
            this.engine = engine;
        }

        static bool Near(Vector3 a, Vector3 b)
        {
            var d = a - b;
            // Compares the squared distance with 1e-6, so points count as equal within 0.001
            // units, which absorbs the float error left by rotations.
            return d.X * d.X + d.Y * d.Y + d.Z * d.Z < 1e-6f;
        }

        [Fact]
        public void ObjectsFromTemplatesAreBuiltFoundOrderedAndSavedWithTheirLayers()
        {
            // The base crate carries a Ticker and a Lid one unit up.
            var basePath = engine.Write("Crate.tx", @"{
                '$type': 'Ixtarex.Engine.GameObject',
                'Ticker': { '$type': 'Ixtarex.Tests.Engine.Ticker' },
                'Lid': { '$type': 'Ixtarex.Engine.GameObject', 'LocalPosition': [0, 1, 0] }
            }");
            // '$base' takes the base's path with forward slashes; the derived template overrides
            // only Lid's position, to three units up.
            var derived = engine.Write("BigCrate.tx", "{ '$base': '" + basePath.Replace("\\", "/") + "', 'Lid': { 'LocalPosition': [0, 3, 0] } }");
            var saved = Path.Combine(engine.Dir, "Saved.level");
            // A world of its own, headless: no camera is saved with it.
            var world = engine.Run(w => new World(headless: true));
            engine.Run(_ =>
            {
                // The world makes the object unrooted; it joins the scene under a parent.
                var crate = world.CreateObjectFromFile(derived, "Crate", new Vector3(5, 0, 0), Quaternion.Identity);
                crate.Parent = world.Root;
                var lid = crate.GetChildByName("Lid");
                Assert.Equal("/Crate/Lid", lid.Path);
                Assert.Same(lid, world.Root.FindObject("Crate/Lid"));
                Assert.Equal(new Vector3(5, 3, 0), lid.WorldPosition);
                Assert.Same(crate.GetComponent<Ticker>(), world.Root.FindComponent<Ticker>("Crate/Ticker"));
                // RenameDuplicate turns the second "Crate" into "Crate#2" and places it directly
                // after the first; it is made from the base file at the origin, so its lid is at
                // (0, 1, 0).
                var second = world.Root.AddGameObjectFromFile(basePath, "Crate", options: CreateOptions.RenameDuplicate);
                Assert.Equal("Crate#2", second.Name);
                Assert.Equal(crate.ChildIndex + 1, second.ChildIndex);
                Assert.Equal(new Vector3(0, 1, 0), second.GetChildByName("Lid").WorldPosition);

                // The extra Ticker is moved to the front and then removed, leaving only the one
                // the template gave.
                var tag = crate.AddComponent<Ticker>();
                crate.SetComponentIndex(tag, 0);
                Assert.Equal(0, crate.GetComponentInstanceIndex(tag));
                crate.RemoveComponent(tag);
                Assert.Single(crate.GetComponents<Ticker>());
                // The walk yields the crate first and then its Lid.
                Assert.Equal(new[] { crate, lid }, crate.EnumerateRecursively(o => o.Name != "Ticker"));

                ((ITemplatable)lid).TemplateLayer = "Art";
                // A templated object saves what is marked as its own, as an editor marks a move.
                crate.SetTemplateOverride("LocalPosition", true);
                // Destroyed before saving, so only the first crate is saved.
                second.Destroy();
                world.SaveToFile(saved);
            });
            // Lid's Art layer goes to a file of its own beside the level, named from the level's
            // name and the layer's name.
            Assert.True(File.Exists(Path.Combine(engine.Dir, "Saved.Art.layer")));
            // The loaded template is released in the finally block, whether or not the checks
            // pass.
            var loaded = TObject.FromFile(saved);
            try
            {
                Assert.Equal("Art", loaded.Node("Crate").Node("Lid").Node(TNode.LayerName).GetValue<string>());
                engine.Run(_ =>
                {
                    // The copy holds the saved root's children, Scene Components and Crate, and
                    // the lid keeps (5, 3, 0) because the crate's position was saved as its own.
                    var copy = world.CreateObject(loaded, "Copy");
                    Assert.Equal(new Vector3(5, 3, 0), copy.FindObject("Crate/Lid").WorldPosition);
                    Assert.NotNull(copy.FindComponent<Ticker>("Crate/Ticker"));
                    Assert.Equal(new[] { "Scene Components", "Crate" }, copy.Children.Select(c => c.Name));
                    // The world was made on the application thread, so it is disposed there too.
                    world.Dispose();
                });
            }
            finally
            {
                TemplateManager.Default.ReleaseTemplate(loaded);
            }

            // Read on the loading threads, built back on the running world's thread, created
            // where it is put.
            var marked = engine.Write("Marked.tx", "{ '$base': '" + derived.Replace("\\", "/") + "', 'CreatedAt': { '$type': 'Ixtarex.Tests.Engine.CreatedAt' } }");
            // Run returns the task, and the wait happens on the test thread; waiting inside Run
            // would block the thread that has to build the object.
            var made = engine.Run(w => w.Root.AddGameObjectFromFileAsync(marked, "Later", new Vector3(0, 0, 1)));
            Assert.True(made.Wait(TimeSpan.FromSeconds(20)));
            engine.Run(w =>
            {
                // The requested position (0, 0, 1) plus the derived lid offset (0, 3, 0) gives (0,
                // 3, 1).
                Assert.Equal(new Vector3(0, 3, 1), w.Root.FindObject("Later/Lid").WorldPosition);
                Assert.Equal(new Vector3(0, 0, 1), made.Result.GetComponent<CreatedAt>().Seen);
                made.Result.Destroy();
            });
        }

        [Fact]
        public void FramesUpdateInSceneOrderAndStopWhilePaused()
        {
            engine.Run(w =>
            {
                lock (Ticker.Updates)
                    Ticker.Updates.Clear();
            });
            // Waits for at least two full rounds of the two level tickers.
            StartTests.Until(() =>
            {
                lock (Ticker.Updates)
                    return Ticker.Updates.Count >= 4;
            });
            lock (Ticker.Updates)
                Assert.Equal(new[] { "First", "Second", "First", "Second" }, Ticker.Updates.Where(n => n == "First" || n == "Second").Take(4));
            engine.Run(w =>
            {
                var first = w.Root.FindComponent<Ticker>("First/Ticker");
                Assert.True(first.Post > 0);
                Assert.True(first.Constant > 0);
                // A disabled object's components leave their active group.
                first.GameObject.Enabled = false;
                Assert.DoesNotContain(first, w.EnumerateActiveComponents<Ticker>());
                first.GameObject.Enabled = true;
                Assert.Contains(first, w.EnumerateActiveComponents<Ticker>());
                // Marked before pausing, so this is the only Ticker expected to keep updating
                // while the world is paused.
                w.Root.FindComponent<Ticker>("Second/Ticker").UpdateOnPause = true;
                w.Pause();
            });
            StartTests.Until(() => engine.Run(w => w.Paused));
            // Frame count and total time are taken together with the clear, as the baseline the
            // paused frames are compared with.
            var (frames, time) = engine.Run(w =>
            {
                lock (Ticker.Updates)
                    Ticker.Updates.Clear();
                return (w.TotalFrames, w.TotalTime.Seconds);
            });
            StartTests.Until(() =>
            {
                lock (Ticker.Updates)
                    return Ticker.Updates.Count >= 2;
            });
            engine.Run(w =>
            {
                // Only the UpdateOnPause component runs while paused, and time stands still.
                lock (Ticker.Updates)
                    Assert.All(Ticker.Updates, n => Assert.Equal("Second", n));
                // Pausing must freeze both the frame count and the total time.
                Assert.Equal(frames, w.TotalFrames);
                Assert.Equal(time, w.TotalTime.Seconds);
                // With a time speed of 0 the world keeps running frames once unpaused, but neither
                // its total time nor its delta moves.
                w.TimeSpeed = 0;
                w.Unpause();
            });
            StartTests.Until(() => engine.Run(w => w.TotalFrames > frames + 2));
            engine.Run(w =>
            {
                Assert.Equal(time, w.TotalTime.Seconds);
                Assert.Equal(0, w.DeltaTime.Seconds);
                // Restores normal speed, since the engine and its world are shared with the other
                // tests.
                w.TimeSpeed = 1;
            });
        }

        [Fact]
        public void TransformsComposeThroughParentsAndRotateInEachSpace()
        {
            engine.Run(w =>
            {
                var second = w.Root.GetChildByName("Second");
                var inner = second.GetChildByName("Inner");
                var quarter = Quaternion.FromAngleAxis(Angle.FromDegrees(90), new Vector3(0, 0, 1));
                // Inner sits at (0, 2, 0) under Second at (1, 0, 0); the quarter turn about Z maps
                // (0, 2, 0) to (−2, 0, 0), and adding (1, 0, 0) gives (−1, 0, 0).
                second.LocalRotation = quarter;
                Assert.True(Near(new Vector3(-1, 0, 0), inner.WorldPosition), inner.WorldPosition.ToString());
                // In object space a turn about the object's own X (the world's Y after the quarter
                // turn about Z) comes after its rotation.
                var turn = Quaternion.FromAngleAxis(Angle.FromDegrees(90), new Vector3(1, 0, 0));
                second.Rotate(turn, GameObject.Space.Object);
                // With object space the new rotation is quarter * turn: the turn about X takes up
                // to (0, 0, 1), which the turn about Z leaves where it is.
                Assert.True(Near(quarter * (turn * Vector3.Up), second.WorldRotation * Vector3.Up));
                second.LocalRotation = Quaternion.Identity;
                // From identity, Rotate with its default space gives the same (−1, 0, 0) as
                // setting the rotation directly.
                second.Rotate(quarter);
                Assert.True(Near(new Vector3(-1, 0, 0), inner.WorldPosition));
                // Resets the rotation so other tests see the level's transforms.
                second.LocalRotation = Quaternion.Identity;
            });
        }

        [Fact]
        public void PooledObjectReturnsToItsPoolAndIsSpawnedAgain()
        {
            var bullet = engine.Write("Bullet.tx", "{ '$type': 'Ixtarex.Engine.GameObject' }").Replace("\\", "/");
            // The pool starts with two bullets and may hold three.
            var armory = engine.Write("Armory.tx", "{ '$type': 'Ixtarex.Engine.GameObject', 'Pool': { '$type': 'Ixtarex.Engine.ObjectPoolComponent', 'TemplateName': '" + bullet + "', 'InitialSize': 2, 'MaxSize': 3 } }");
            engine.Run(w =>
            {
                var holder = w.Root.AddGameObjectFromFile(armory);
                var template = holder.GetComponent<ObjectPoolComponent>().Template;
                var pool = w.GetGameObjectPool(template);
                // The pool was filled to its initial size when its component was made.
                Assert.Equal(2, pool.UsageInfo.TotalCreateCount);
                var shot = w.CreateObject(template, "Shot", new Vector3(1, 2, 3));
                Assert.Equal(1, pool.UsedCount);
                Assert.Equal(new Vector3(1, 2, 3), shot.WorldPosition);
                // Destroying a pooled object returns it to the pool disabled instead of freeing
                // it.
                shot.Destroy();
                Assert.Equal(0, pool.UsedCount);
                Assert.False(shot.Enabled);
                var again = w.CreateObject(template, "Shot");
                Assert.Same(shot, again);
                // The shot is reused, so the create count stays at 2.
                Assert.Equal(2, pool.UsageInfo.TotalCreateCount);
                // The pool grows to its maximum, and there it refuses.
                var more = new[] { w.CreateObject(template, "Shot"), w.CreateObject(template, "Shot") };
                // One new shot takes the pool's second existing object and the other has to be
                // built, so the count is 2 + 1 = 3; a fourth then exceeds the maximum and throws.
                Assert.Equal(3, pool.UsageInfo.TotalCreateCount);
                Assert.Throws<InvalidOperationException>(() => w.CreateObject(template, "Shot"));
                again.Destroy();
                foreach (var shotMore in more)
                    shotMore.Destroy();
                holder.Destroy();
            });
        }

        [Fact]
        public void SendReleasesItsCallerWhenTheCallbackThrows()
        {
            var context = new GameSynchronizationContext();
            // Sends from a pool thread, so the test thread can act as the context's pump.
            var sent = Task.Run(() => context.Send(_ => throw new InvalidOperationException(), null));
            StartTests.Until(() =>
            {
                try
                {
                    // The callback's exception comes out of ExecuteItems on the pumping side,
                    // where it is caught so that the polling goes on.
                    context.ExecuteItems();
                }
                catch (InvalidOperationException)
                {
                }
                return sent.IsCompleted;
            });
            // Wait would throw if Send had faulted, so the sender is expected to return normally
            // after its callback threw.
            sent.Wait();
        }

        [Fact]
        public void TablesLoadWithTheirReferencesAndPerUserDataIsKeptPerCredential()
        {
            var data = engine.Write("Tables.json", @"{
                'weapons': [ { 'Id': 'Gun', 'ammo': '&db.ammo=shell', 'levels': 3 }, { 'Id': 'Bow', 'ammo': '&db.ammo=arrow', 'levels': '1,2' } ],
                'ammo': [ { 'Id': 'shell', 'Damage': 5 }, { 'Id': 'arrow', 'Damage': 2 } ]
            }");
            var mine = new Ixtarex.OnlinePlatform.Credential("anonymous:u1");
            var other = new Ixtarex.OnlinePlatform.Credential("gamecenter:anonymous:u1");
            // Loading the same file for a second credential must not replace the first
            // credential's database, which the same call returns again.
            var database = PerUserDatabase.GetDatabase(data, mine);
            PerUserDatabase.GetDatabase(data, other);
            Assert.Same(database, PerUserDatabase.GetDatabase(data, mine));

            var weapons = database.GetTable<CaseInsensitiveTable<Weapon>>("weapons");
            // The case-insensitive table finds "Gun" by "gun", and its ammo reference resolves to
            // the shell row with damage 5.
            Assert.Equal(5, weapons["gun"].Ammo.Damage);
            Assert.Equal(new[] { 3 }, weapons["Gun"].Levels);
            Assert.Equal(new[] { 1, 2 }, weapons["Bow"].Levels);
            // The list table keeps the file's row order.
            Assert.Equal(new[] { "shell", "arrow" }, database.GetTable("ammo").LoadTable<GenericListTable<Ammo>>().Select(a => a.Id));

            // Unloading one user leaves the other's database, whose name ends as the first's does.
            PerUserDatabase.UnloadDatabases(mine);
            // Unloading one credential leaves the other credential's database loaded.
            Assert.Empty(PerUserDatabase.GetDatabases(mine));
            Assert.Single(PerUserDatabase.GetDatabases(other));
            PerUserDatabase.UnloadDatabases(other);
        }

        [Fact]
        public void LocalStorageSurvivesARestartOfItsComponent()
        {
            engine.Run(w =>
            {
                var holder = w.Root.AddGameObject(null, "Storage");
                var storage = holder.AddComponent<LocalStorageComponent>();
                // Written, then read back by a new component after the first was destroyed, so the
                // value has to outlive its component.
                storage.Set("coins", 12);
                holder.Destroy();
                var again = w.Root.AddGameObject(null, "Storage");
                Assert.Equal(12, again.AddComponent<LocalStorageComponent>().Get<int>("coins"));
                // Removed afterwards, so the stored coins do not carry over into later tests or
                // runs.
                again.GetComponent<LocalStorageComponent>().Remove("coins");
                again.Destroy();
            });
        }

        [Fact]
        public void LocalStorageStartsEmptyFromAnEmptyFile()
        {
            engine.Run(w =>
            {
                Directory.CreateDirectory(SaveStream.SavePath);
                var file = Path.Combine(SaveStream.SavePath, "MyLocalStorage");
                // Keeps any existing file's content so that the finally block can put it back.
                var before = File.Exists(file) ? File.ReadAllText(file) : null;
                // An empty storage file must still give a working, empty store.
                File.WriteAllText(file, "");
                try
                {
                    var holder = w.Root.AddGameObject(null, "Storage");
                    var storage = holder.AddComponent<LocalStorageComponent>();
                    storage.Set("coins", 3);
                    Assert.Equal(3, storage.Get<int>("coins"));
                    holder.Destroy();
                }
                finally
                {
                    if (before == null)
                        File.Delete(file);
                    else
                        File.WriteAllText(file, before);
                }
            });
        }

        [Fact]
        public void VersionsCompareByTheirPartsAndEqualOnesHashAlike()
        {
            Assert.True(new GameVersion("2.0.0") > new GameVersion("1.9.9"));
            // The letter suffix decides between versions whose numbers are equal.
            Assert.True(new GameVersion("1.2.7b") > new GameVersion("1.2.7a"));
            // Parts are compared as numbers, so "02" equals "2", and the hash codes must agree as
            // well, since equal values must hash alike.
            Assert.Equal(new GameVersion("1.02.3"), new GameVersion("1.2.3"));
            Assert.Equal(new GameVersion("1.02.3").GetHashCode(), new GameVersion("1.2.3").GetHashCode());
        }

        [Fact]
        public void ComponentLogReachesTheConsole()
        {
            var console = Console.Out;
            var written = new StringWriter();
            // Synchronized, as the log may write from another thread; the original writer is
            // restored in the finally block.
            Console.SetOut(TextWriter.Synchronized(written));
            try
            {
                // ErrorWhen returns true when its condition holds, as asserted here.
                Assert.True(engine.Run(w => w.Root.FindComponent<Ticker>("First/Ticker").Log.ErrorWhen(true, "ticker broke")));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Error: ticker broke", written.ToString());
        }

        [Fact]
        public void PerformanceProfileOfTheGenerationIsAppliedOverTheSharedOneAndAnUnknownKeyFails()
        {
            // Shared turns shadow maps on and blob shadows off, and Generation6 turns shadow maps
            // off again, so both settings end up false.
            var profiles = engine.Write("Profiles.json", "{ 'shared': { 'enableShadowMap': true, 'enableBlobShadows': false }, 'Generation6': { 'enableShadowMap': false } }");
            // "enableShadowMaps" is not a known setting name, so this file must make the profile
            // throw.
            var unknown = engine.Write("Unknown.json", "{ 'Generation6': { 'enableShadowMaps': true } }");
            var template = "{ '$type': 'Ixtarex.Engine.GameObject', 'Profile': { '$type': 'Ixtarex.Tests.Engine.Generation6Profile', 'PerformanceProfileJson': '{0}' } }";
            // These settings are static and outlive the test, so they are saved here and restored
            // in the finally block.
            var (shadows, blobs) = (ShadowMapComponent.EnableShadowMap, BlobShadowManagerComponent.EnableBlobShadows);
            try
            {
                engine.Run(w =>
                {
                    // The profile is applied while its object is created, so the object can be
                    // destroyed straight away.
                    w.Root.AddGameObjectFromFile(engine.Write("Profile.tx", template.Replace("{0}", profiles))).Destroy();
                    Assert.False(ShadowMapComponent.EnableShadowMap);
                    Assert.False(BlobShadowManagerComponent.EnableBlobShadows);
                    var error = Assert.Throws<ArgumentException>(() => w.Root.AddGameObjectFromFile(engine.Write("Unknown.tx", template.Replace("{0}", unknown))));
                    Assert.Equal("Performance setting enableShadowMaps doesn't exist", error.Message);
                });
            }
            finally
            {
                (ShadowMapComponent.EnableShadowMap, BlobShadowManagerComponent.EnableBlobShadows) = (shadows, blobs);
            }
        }

        [Fact]
        public void GameOptionsFromTheirDataFileAreApplied()
        {
            // The options file is placed in the application's data folder.
            var options = Path.Combine(engine.App.DataPath, "GameOptions_android.json");
            File.WriteAllText(options, "{ \"enableShadowMap\": false, \"enableBlobShadows\": true }");
            var (shadows, blobs) = (ShadowMapComponent.EnableShadowMap, BlobShadowManagerComponent.EnableBlobShadows);
            try
            {
                // Set opposite to the file's values, so the asserts show that the file changed
                // them.
                ShadowMapComponent.EnableShadowMap = true;
                BlobShadowManagerComponent.EnableBlobShadows = false;
                engine.Run(w => w.Root.AddGameObjectFromFile(engine.Write("Options.tx", "{ '$type': 'Ixtarex.Engine.GameObject', 'Options': { '$type': 'Ixtarex.Engine.GameOptionPerformanceProfileComponent' } }")).Destroy());
                Assert.True(GameOptionManager.IsGameOptionInitialized());
                Assert.False(ShadowMapComponent.EnableShadowMap);
                Assert.True(BlobShadowManagerComponent.EnableBlobShadows);
            }
            finally
            {
                File.Delete(options);
                (ShadowMapComponent.EnableShadowMap, BlobShadowManagerComponent.EnableBlobShadows) = (shadows, blobs);
            }
        }

        [Fact]
        public void SceneChangesRaiseTheirEventsAndManagersAreAwaited()
        {
            var seen = new List<string>();
            var task = engine.Run(w =>
            {
                ChildItemDelegate added = e => seen.Add("+" + e.GameObject.Name);
                ComponentItemDelegate componentAdded = e => seen.Add("+" + e.Component.Name);
                ChildItemDelegate removed = e => seen.Add("-" + e.GameObject.Name);
                w.AnyObjectAdded += added;
                w.AnyComponentAdded += componentAdded;
                w.AnyObjectRemoved += removed;
                // Started before any manager exists, so it must complete with the one added below.
                var waiting = ManagerBase.GetManagerAsync<ManagerBase>(w, CancellationToken.None);
                var holder = w.Root.AddGameObject(null, "Managers");
                holder.AddComponent<ManagerBase>();
                holder.Destroy();
                w.AnyObjectAdded -= added;
                w.AnyComponentAdded -= componentAdded;
                w.AnyObjectRemoved -= removed;
                return waiting;
            });
            // The component's entry uses its Name, here the type name ManagerBase.
            Assert.Equal(new[] { "+Managers", "+ManagerBase", "-Managers" }, seen);
            Assert.IsType<ManagerBase>(task.Result);

            // Work run on the loading threads comes back to the world's thread.
            var thread = engine.Run(w => w.RunTask(() => 0).ContinueWith(_ => Thread.CurrentThread, TaskScheduler.FromCurrentSynchronizationContext()));
            StartTests.Until(() => thread.IsCompleted);
            Assert.Same(engine.App.GameApplicationThread, thread.Result);
        }

        // A manager of another type made first does not end the wait for the one awaited.
        [Fact]
        public void AManagerOfAnotherTypeDoesNotEndTheWait()
        {
            var (early, task) = engine.Run(w =>
            {
                var waiting = ManagerBase.GetManagerAsync<SocialManager>(w, CancellationToken.None);
                var holder = w.Root.AddGameObject(null, "Managers");
                holder.AddComponent<ManagerBase>();
                // Read right after a plain ManagerBase is added; it must still be pending.
                var done = waiting.IsCompleted;
                holder.AddComponent<SocialManager>();
                holder.Destroy();
                return (done, waiting);
            });
            Assert.False(early);
            Assert.IsType<SocialManager>(task.Result);
        }

        [Fact]
        public void AwaitedPropertyMustHaveTheAwaitedTypeAndEndsTheWaitWhenItChanges()
        {
            var (wait, error) = engine.Run(w =>
            {
                var ticker = w.Root.FindComponent<Ticker>("First/Ticker");
                // Waits on the Level property for a value above 1, so setting 1 must leave it
                // pending and setting 2 must end it.
                var waiting = ticker.AwaitPredicate<int>("Level", l => l > 1, CancellationToken.None);
                ticker.Level = 1;
                var early = waiting.IsCompleted;
                ticker.Level = 2;
                Assert.False(early);
                // Asking for string on an int property fails, and the error surfaces when the wait
                // is observed.
                return (waiting, ticker.AwaitPredicate<string>("Level", l => true, CancellationToken.None));
            });
            Assert.True(wait.IsCompletedSuccessfully);
            // GetResult rethrows the exception itself, not wrapped, so its message can be
            // compared.
            Assert.Equal("Property doesn't have a matching type", Assert.Throws<InvalidOperationException>(() => error.GetAwaiter().GetResult()).Message);
        }

        [Fact]
        public async Task ClientCachesDownloadedAssetsAndRedeemsEachCouponOnce()
        {
            var port = Ixtarex.Tests.Online.StandIn.FreePort();
            // A local federation server on a free port serves assets and coupons for the client ID
            // below.
            var server = new FederationServer.Server(port);
            server.Start();
            const string clientId = "1234:56789:1.0.0:android:googleplay";
            var cache = Path.Combine(GlfStream.CachePath, "downloads");
            try
            {
                server.Assets.Put(clientId, "news.txt", System.Text.Encoding.UTF8.GetBytes("hello"));
                server.Assets.PutCoupon(clientId, "GIFT", 5);
                var session = await new Ixtarex.OnlinePlatform.Federation(clientId, server.Url).OpenSession(
                    new Ixtarex.OnlinePlatform.Credential(Ixtarex.OnlinePlatform.CredentialType.anonymous, "player"), "secret", "device-player");
                // The level's components hold the world's assets component.
                var assets = engine.Run(w => w.Root.GetChildByName("Level Components").AddGameObjectFromFile(engine.Write("Assets.tx",
                    "{ '$type': 'Ixtarex.Engine.GameObject', 'Assets': { '$type': 'Ixtarex.Engine.AssetsComponent', 'Subdirectory': 'downloads' } }")).GetComponent<AssetsComponent>());
                // A client keeps its cache folder.
                Assert.True(Directory.Exists(cache));
                // Run returns the task started on the application thread, and it is awaited on the
                // test thread.
                Assert.Equal("hello", System.Text.Encoding.UTF8.GetString(await engine.Run(w => assets.GetAsset("news.txt", session, CancellationToken.None))));
                // The first fetch writes the asset into the cache folder under the same name.
                Assert.Equal("hello", File.ReadAllText(Path.Combine(cache, "news.txt")));
                Assert.Equal(Path.Combine(cache, "news.txt"), new DownloadableAsset("news.txt").GetAssetPath());
                // Asked again, the cached copy is checked against the server's hash: kept while the same, fetched anew once changed.
                int fetched = 0;
                // Counts only asset downloads, that is, paths of three segments starting with
                // "assets".
                server.Answered += call => { if (call.Path.Length == 3 && call.Path[0] == "assets") Interlocked.Increment(ref fetched); };
                Assert.Equal("hello", System.Text.Encoding.UTF8.GetString(await engine.Run(w => assets.GetAsset("news.txt", session, CancellationToken.None))));
                // Unchanged on the server, so the cached copy is used and nothing is downloaded.
                Assert.Equal(0, fetched);
                server.Assets.Put(clientId, "news.txt", System.Text.Encoding.UTF8.GetBytes("hello again"));
                Assert.Equal("hello again", System.Text.Encoding.UTF8.GetString(await engine.Run(w => assets.GetAsset("news.txt", session, CancellationToken.None))));
                // Changed content causes exactly one new download and replaces the cached file.
                Assert.Equal(1, fetched);
                Assert.Equal("hello again", File.ReadAllText(Path.Combine(cache, "news.txt")));

                var first = await engine.Run(w => assets.RedeemCoupon(session, "GIFT", CancellationToken.None));
                Assert.Equal(AssetsComponent.CouponError.NoError, first.Error);
                // A second redeem of the same code reports AlreadyClaimed, and an unknown code
                // reports NotFound.
                Assert.Equal(AssetsComponent.CouponError.AlreadyClaimed, (await engine.Run(w => assets.RedeemCoupon(session, "GIFT", CancellationToken.None))).Error);
                Assert.Equal(AssetsComponent.CouponError.NotFound, (await engine.Run(w => assets.RedeemCoupon(session, "NONE", CancellationToken.None))).Error);
                engine.Run(w => assets.GameObject.Destroy());
            }
            finally
            {
                // The server is stopped and the cache removed even when a check fails.
                server.Stop();
                if (Directory.Exists(cache))
                    Directory.Delete(cache, true);
            }
        }

        [Fact]
        public void ExportedGlueGivesTheGameDefinitionItsDlcSlots()
        {
            var glue = PathsSettingsComponent.GlueFilePath;
            // The glue path is static, so it is pointed at the fixture's folder here and restored
            // in the finally block.
            PathsSettingsComponent.GlueFilePath = Path.Combine(engine.Dir, "glue.json");
            try
            {
                engine.Run(w =>
                {
                    var settings = w.Root.AddGameObject(null, "Settings");
                    settings.AddComponent<GlueSettings>();
                    // Exports before the definition component is added, so the glue file already
                    // exists when that component reads it.
                    settings.AddComponent<JsonExporterComponent>().ExportAllSettingsFiles();
                    var definition = settings.AddComponent<GameDefinitionComponent>();
                    Assert.Equal("1.0.0", definition.Version);
                    Assert.Equal("1.2.0", definition.DlcSlot);
                    Assert.Equal("1.1.0", definition.PreviousDlcSlot);
                    settings.Destroy();
                });
            }
            finally
            {
                PathsSettingsComponent.GlueFilePath = glue;
            }
        }

        [Fact]
        public void WhileALevelLoadsOnlyComponentsThatUpdateOnLoadRun()
        {
            // TrimEnd() then TrimEnd('}') drops only the root's closing brace, as whitespace
            // separates it from Second's; the appended text adds Gate and closes the root again.
            var level = engine.Write("Gated.level", StartedEngine.Level.TrimEnd().TrimEnd('}') +
                ", 'Gate': { '$type': 'Ixtarex.Engine.GameObject', 'LoadGate': { '$type': 'Ixtarex.Tests.Engine.LoadGate' } } }");
            var (loader, loading) = engine.Run(w =>
            {
                var ticker = w.Root.GetChildByName("Scene Components").AddComponent<Ticker>();
                // Only this Ticker may update while the level loads, and LoadGate holds the load
                // until it has.
                ticker.UpdateOnLoad = true;
                lock (Ticker.Updates)
                    Ticker.Updates.Clear();
                return (ticker, w.LoadLevelFromFile(level));
            });
            // LoadGate keeps the load open until a loading update happens, so the wait is bounded
            // at 30 s.
            Assert.True(loading.Wait(TimeSpan.FromSeconds(30)));
            engine.Run(w =>
            {
                lock (Ticker.Updates)
                    Assert.Equal("loading Scene Components", Ticker.Updates.Where(n => n.StartsWith("loading")).Distinct().Single());
                Assert.Equal(PlayMode.Playing, w.PlayMode);
                Assert.NotNull(w.Root.FindComponent<LoadGate>("Gate/LoadGate"));
                // Removed so that it stops recording into the shared list.
                loader.GameObject.RemoveComponent(loader);
            });
        }

        // A level that fails to load leaves the world out of loading, playing again.
        [Fact]
        public void ALevelThatFailsToLoadLeavesTheWorldPlaying()
        {
            // The JSON is cut off after its first member, so reading it fails.
            var level = engine.Write("Broken.level", "{ '$type': 'Ixtarex.Engine.GameObject', ");
            var loading = engine.Run(w => w.LoadLevelFromFile(level));
            // The task must fault within 30 s rather than hang.
            Assert.ThrowsAny<Exception>(() => loading.Wait(TimeSpan.FromSeconds(30)));
            Assert.Equal(PlayMode.Playing, engine.Run(w => w.PlayMode));
        }
    }
}
