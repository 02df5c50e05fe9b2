using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.OS;
using Ixtarex.Engine;
using Ixtarex.Logs;
using XaLaunchANMP;
using Xunit;

namespace Ixtarex.Tests.Engine
{
    // The engine keeps one application, its loggers and the template manager's handlers in
    // statics, so its starts run one at a time, after the other tests.
    [CollectionDefinition("engine start", DisableParallelization = true)]
    public class EngineStartCollection
    {
    }

    // Tests of the started program that read its log: a folder of their own and the log entries
    // written while each test runs.
    public abstract class LoggedStartTests : IDisposable, ILogger
    {
        protected readonly string dir;
        protected readonly List<LogEntry> entries = new List<LogEntry>();

        protected LoggedStartTests(string folder)
        {
            dir = Path.Combine(Path.GetTempPath(), folder + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Log.Settings.AddLogger(this);
        }

        public void Dispose()
        {
            Log.Settings.RemoveLogger(this);
            Directory.Delete(dir, true);
        }

        void ILogger.EntryAdded(LogEntry entry)
        {
            lock (entries)
                entries.Add(entry);
        }
    }

    [Collection("engine start")]
    public class StartTests : LoggedStartTests
    {
        public StartTests() : base("start")
        {
        }

        // Starts the engine the way the Android host does and gives back its application once its
        // world is made; the engine's base folder is the test output's, where the build puts Data.
        internal static GameApplication Start(string phantomArgs)
        {
            var before = GameApplication.Instance;
            var intent = new Intent();
            intent.PutExtra("phantomArgs", phantomArgs);
            new XamarinMainActivity { Intent = intent }.OnCreate(new Bundle());
            Until(() => GameApplication.Instance != before && GameApplication.Instance.World != null);
            return GameApplication.Instance;
        }

        internal static void Stop(GameApplication app)
        {
            MainLoop.Stop();
            Assert.True(app.GameApplicationThread.Join(TimeSpan.FromSeconds(20)));
        }

        internal static void Until(Func<bool> condition)
        {
            var end = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(20);
            }
        }

        // Starts the program signed in at the federation stand-in: its environment switcher, the
        // game server's credential and the game's client id.
        internal static GameApplication StartOnline(Online.StandIn standIn, string phantomArgs = "headless")
        {
            var app = Start(phantomArgs);
            app.Args.EnvironmentSwitcherUrl = standIn.Server.Url;
            app.Args.SuperCredential = "anonymous:game-server";
            app.Args.SuperPassword = "server-secret";
            app.GameDefinition.GetComponent<GameDefinitionComponent>().ClientID = Online.StandIn.ClientId;
            return app;
        }

        // Starts the program on a level of the given children in the folder, runs until it plays,
        // then hands the application to the check.
        internal static void PlayLevel(string dir, string children, Action<GameApplication> check, string mode = "headless:")
        {
            var level = Path.Combine(dir, "Test.level");
            File.WriteAllText(level, ("{ '$type': 'Ixtarex.Engine.GameObject', " + children + " }").Replace('\'', '"'));
            var app = Start(mode + "level=" + level);
            try
            {
                Until(() => OnAppThread(app, w => w.PlayMode == PlayMode.Playing && w.TotalFrames > 2));
                check(app);
            }
            finally
            {
                Stop(app);
            }
        }

        internal static void Frames(GameApplication app, int count)
        {
            var end = OnAppThread(app, w => w.TotalFrames) + count;
            Until(() => OnAppThread(app, w => w.TotalFrames) >= end);
        }

        // Reads the world on the application thread, between frames.
        internal static T OnAppThread<T>(GameApplication app, Func<World, T> read)
        {
            var result = default(T);
            Exception error = null;
            app.Context.Send(_ =>
            {
                try
                {
                    result = read(app.World);
                }
                catch (Exception e)
                {
                    error = e;
                }
            }, null);
            if (error != null)
                throw error;
            return result;
        }

        [Fact]
        public void LevelNamedOnTheCommandLineIsLoadedStartedAndRunsItsFrames()
        {
            var level = Path.Combine(dir, "Arena.level");
            File.WriteAllText(level, @"{
                '$type': 'Ixtarex.Engine.GameObject',
                'Target': { '$type': 'Ixtarex.Engine.GameObject', 'LocalPosition': [3, 4, 0] },
                'Turret': {
                    '$type': 'Ixtarex.Engine.GameObject',
                    'LocalPosition': [0, 1, 0],
                    'TargetControllerComponent': { '$type': 'Ixtarex.Engine.TargetControllerComponent', 'Target': { '$ref': 'Target' } },
                    'Barrel': { '$type': 'Ixtarex.Engine.GameObject', 'LocalPosition': [0, 0, -1] }
                }
            }".Replace('\'', '"'));

            var app = Start("headless:level=" + level);
            try
            {
                Until(() => OnAppThread(app, w => w.PlayMode == PlayMode.Playing && w.TotalFrames > 2));
                OnAppThread(app, world =>
                {
                    Assert.True(world.Headless);
                    Assert.Equal(level, world.CurrentLevelPath);
                    var turret = world.Root.GetChildByName("Turret");
                    var controller = turret.GetComponent<TargetControllerComponent>();
                    Assert.True(controller.Started);
                    Assert.Same(world.Root.GetChildByName("Target"), controller.Target);
                    var barrel = turret.GetChildByName("Barrel");
                    Assert.True(barrel.GetStatus(GameObject.StatusFlags.Started));
                    // Frames ran the controller: the turret at (0, 1, 0) turned its barrel, one
                    // unit ahead, toward the target.
                    var toward = barrel.WorldPosition - new Vector3(0.70710677f, 1.70710677f, 0);
                    Assert.True(toward.X * toward.X + toward.Y * toward.Y + toward.Z * toward.Z < 1e-6f, barrel.WorldPosition.ToString());
                    Assert.Equal(new Vector3(3, 4, 0), world.Root.GetChildByName("Target").WorldPosition);
                    Assert.NotNull(world.Synchronization);
                    // Under a turned parent the barrel still points at the target.
                    var mount = world.Root.AddGameObject(name: "Mount");
                    mount.LocalRotation = Quaternion.FromAngleAxis(Angle.FromDegrees(90), Vector3.Up);
                    turret.Parent = mount;
                    controller.Update();
                    var aim = turret.WorldPosition + (controller.Target.WorldPosition - turret.WorldPosition).GetNormalized();
                    Assert.True(Vector3.Distance(aim, barrel.WorldPosition) < 1e-3f, barrel.WorldPosition.ToString());
                    return 0;
                });
            }
            finally
            {
                Stop(app);
            }
        }

        [Fact]
        public void MissingLevelIsLoggedAndTheWorldRunsWithItsSceneComponents()
        {
            var missing = Path.Combine(dir, "Missing.level");

            var app = Start("headless:level=" + missing);
            try
            {
                Until(() =>
                {
                    lock (entries)
                        return entries.Any(e => e.Level == LogLevel.Error && e.Exception is FileNotFoundException f && f.Message == missing);
                });
                // The frames go on after the error: the application thread still runs the world's reads.
                Assert.Equal(new[] { "Scene Components" }, OnAppThread(app, w => w.Root.Children.Select(o => o.Name).ToArray()));
                Assert.Equal(PlayMode.Stopped, OnAppThread(app, w => w.PlayMode));
            }
            finally
            {
                Stop(app);
            }
        }
    }
}
