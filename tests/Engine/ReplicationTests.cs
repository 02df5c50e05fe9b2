using System;
using System.IO;
using System.Linq;
using Ixtarex.Engine;
using Xunit;

namespace Ixtarex.Tests.Engine
{
    [Collection("engine start")]
    public class ReplayTests
    {
        // Frames of commands run on the commander are recorded and saved; a second start loads the
        // file and plays its initialization frame and frames back to the same end state (the
        // commander's seeded random).
        [Fact]
        public void RecordedFramesPlayBackToTheSameEndState()
        {
            var dir = Path.Combine(Path.GetTempPath(), "replay-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var level = Path.Combine(dir, "Match.level");
            var file = Path.Combine(dir, "Match.replay");
            File.WriteAllText(level, @"{
                '$type': 'Ixtarex.Engine.GameObject',
                'Level Components': {
                    '$type': 'Ixtarex.Engine.GameObject',
                    'CommanderComponent': { '$type': 'Ixtarex.Engine.CommanderComponent' },
                    'LevelReplayComponent': { '$type': 'Ixtarex.Engine.LevelReplayComponent' }
                }
            }".Replace('\'', '"'));
            var expected = new FastRandom(42).NextUInt();
            try
            {
                var app = StartTests.Start("headless:level=" + level);
                try
                {
                    StartTests.Until(() => StartTests.OnAppThread(app, w => w.PlayMode == PlayMode.Playing));
                    StartTests.OnAppThread(app, w =>
                    {
                        var commander = w.Commander;
                        var init = new CommanderComponent.Frame(0);
                        init.AddCommand("SetState", commander, CommanderComponent.StateType.Initialized);
                        var seed = new CommanderComponent.Frame(3);
                        seed.AddCommand("SetRandomSeed", commander, 42);
                        var stamp = new CommanderComponent.Frame(6);
                        stamp.AddCommand("SetTimeStamp", commander, new DateTime(2020, 1, 1));
                        commander.AddFrame(init);
                        commander.AddFrame(seed);
                        commander.AddFrame(stamp);
                        return 0;
                    });
                    StartTests.Until(() => StartTests.OnAppThread(app, w => w.Commander.FutureFrames.Count == 0));
                    Assert.Equal(2, StartTests.OnAppThread(app, w => w.LevelReplay.GetReplay().Frames.Count()));
                    StartTests.OnAppThread(app, w => { w.LevelReplay.SaveReplayToFile(file); return 0; });
                }
                finally
                {
                    StartTests.Stop(app);
                }

                app = StartTests.Start("headless:level=" + level);
                try
                {
                    StartTests.Until(() => StartTests.OnAppThread(app, w => w.PlayMode == PlayMode.Playing));
                    var completed = false;
                    StartTests.OnAppThread(app, w =>
                    {
                        w.LevelReplay.OnReplayCompleted += sender => completed = true;
                        var replay = Replay.FromFile(file, w.SceneSerializersSettings);
                        w.Commander.AddFrame(replay.InitializationFrame);
                        w.LevelReplay.LoadReplay(replay);
                        return 0;
                    });
                    StartTests.Until(() => completed);
                    Assert.Equal(expected, StartTests.OnAppThread(app, w => w.Commander.Random.NextUInt()));
                    Assert.Equal(new[] { 0, 3, 6 }, StartTests.OnAppThread(app, w => w.Commander.PastFrames.Select(f => f.FrameId).ToArray()));
                }
                finally
                {
                    StartTests.Stop(app);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // A remote request's response whose value names an object this side no longer has is
        // sent as cancelled, through the serializers the world registers.
        [Fact]
        public void AResponseWhoseObjectIsGoneIsSentAsCancelled()
        {
            var app = StartTests.Start("headless");
            try
            {
                var read = StartTests.OnAppThread(app, w =>
                {
                    var stream = new BitStream(w.SceneSerializersSettings, BitStream.AccessMode.Write);
                    stream.Write(new RemoteRequestContext.Response(RemoteRequestContext.Response.ResponseCode.Success, new BitStream.UnresolvedGameObject(w, 999), 7));
                    return new BitStream(stream.Pack(), w.SceneSerializersSettings).Read<RemoteRequestContext.Response>();
                });
                Assert.Equal(RemoteRequestContext.Response.ResponseCode.Cancelled, read.Result);
                Assert.Equal(7u, read.Id);
            }
            finally
            {
                StartTests.Stop(app);
            }
        }
    }
}
