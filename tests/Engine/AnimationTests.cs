/*
 * Checks the engine's animation binders, cinematics, cutscene roles, commander frames and Collada
 * scenes. Each test writes small level and asset files into its own temporary folder and hands the
 * level's children, as JSON text, to PlayLevel together with a check. The check runs on the test
 * thread and reaches the world only through OnAppThread, so component reads and writes happen on
 * the application thread between frames, while waits and timing loops stay on the test thread.
 * Every test shares the "engine start" collection, so xunit runs none of them alongside another
 * test of that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;
using Xunit;
using static Ixtarex.Tests.Engine.StartTests;

namespace Ixtarex.Tests.Engine
{
    [Collection("engine start")]
    public class AnimationTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form keeps folders from separate runs apart, and xunit makes a new
        /// instance for each test, so each test gets a folder of its own.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "animation-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs before each test. The run clip spans 1.2 s to 2 s, so it lasts 0.8 s, which the
        /// cinematic test reads back as 800 ms.
        /// </summary>
        public AnimationTests()
        {
            Directory.CreateDirectory(dir);
            // The user's animation file: two clips, in seconds.
            File.WriteAllText(Path.Combine(dir, "hero.dae"), "<COLLADA><library_animation_clips>" +
                "<animation_clip id='walk' start='0' end='1.2'/><animation_clip id='run' start='1.2' end='2'/>" +
                "</library_animation_clips></COLLADA>");
        }

        public void Dispose()
        {
            // The recursive delete also takes the files single tests add, such as map.json,
            // jump.dae, the baked package and Profiles.json.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The mode defaults to "headless:"; the cinematic and cutscene tests pass an empty mode
        /// instead.
        /// </summary>
        void Play(string children, Action<GameApplication> check, string mode = "headless:") => PlayLevel(dir, children, check, mode);

        /// <summary>
        /// The binder text is spliced in after the file list, so it must begin with a comma; for
        /// example ", 'Loop': true" gives "...hero.dae'], 'Loop': true } }". With no binder text
        /// the member ends in "'] } }", which the baked-package test replaces to add a second file.
        /// </summary>
        string Hero(string binder = "")
        {
            return "'Hero': { '$type': 'Ixtarex.Engine.GameObject', 'AnimationBinderComponent': { '$type': 'Ixtarex.Engine.AnimationBinderComponent', " +
                "'Filenames': ['" + Path.Combine(dir, "hero.dae") + "']" + binder + " } }";
        }

        [Fact]
        public void CinematicPlaysItsClipKeyframesOnTheBinderAndLoops()
        {
            // The timeline runs from 0 to 0.6 s and loops, with walk at 0, run at 0.3 s and a
            // keyframe of type Unknown at 0.4 s; the empty mode is passed at the end of the call.
            Play(Hero(", 'Loop': true") + @",
                'Stage': { '$type': 'Ixtarex.Engine.GameObject', 'CinematicComponent': { '$type': 'Ixtarex.Engine.CinematicComponent', 'Loop': true,
                    'Cinematic': { 'TimeBegin': 0, 'TimeEnd': 0.6, 'Clips': [],
                        'ActorGroups': [ { 'GameObject': '/Hero', 'Tracks': [ { 'Property': 'AnimationBinderComponent.CurrentClipName', 'SubProperty': '', 'Keyframes': [
                            { 'Type': 'Keyframe', 'TimeBegin': 0, 'Value': 'walk', 'IsClip': true },
                            { 'Type': 'Keyframe', 'TimeBegin': 0.3, 'Value': 'run', 'IsClip': true },
                            { 'Type': 'Unknown', 'TimeBegin': 0.4, 'Value': 'walk', 'IsClip': true } ] } ] } ] } } }", app =>
            {
                // Incremented by the CinematicStart handler on the application thread and read on
                // the test thread once the sampling loop is over.
                var starts = 0;
                var binder = OnAppThread(app, w =>
                {
                    var b = w.Root.GetChildByName("Hero").GetComponent<AnimationBinderComponent>();
                    // Clip names come in file order, and clip 1, run, lasts 2 − 1.2 = 0.8 s, which
                    // GetClipLength gives in milliseconds as 800, compared to three decimal
                    // places.
                    Assert.Equal(new[] { "walk", "run" }, Enumerable.Range(0, b.ClipCount).Select(b.GetClipName));
                    Assert.Equal(800, b.GetClipLength(1), 3);
                    Assert.True(b.Loop);
                    // A non-zero time scale set before Play lets the samples tell when the
                    // cinematic is in control, and the value must come back once Stop is called.
                    b.TimeScale = 1.5f;
                    var cinematic = w.Root.GetChildByName("Stage").GetComponent<CinematicComponent>();
                    cinematic.CinematicStart += (s, e) => starts++;
                    cinematic.Play();
                    return b;
                });
                var seen = new HashSet<string>();
                // Samples for 1.5 s of wall time, two and a half passes of the 0.6 s timeline, so
                // the timeline must start again at least twice, which the starts count checks.
                var end = DateTime.UtcNow.AddSeconds(1.5);
                var culled = false;
                while (DateTime.UtcNow < end)
                    seen.Add(OnAppThread(app, w =>
                    {
                        // The OR keeps the flag true once any sample found a culler on the hero.
                        culled |= binder.GameObject.GetComponent<AnimationCullerComponent>() != null;
                        // A sample taken while the time scale is not 0 adds a name ending in "
                        // scaled", which the later set comparison rejects; so the test requires
                        // the time scale to stay at 0 for as long as the cinematic plays.
                        return binder.CurrentClipName + (binder.TimeScale == 0 ? "" : " scaled");
                    }));
                // The actor's animation is culled while the cinematic plays it, and no longer.
                Assert.True(culled);
                // The clip keyframes select each clip in turn while the timeline drives the time;
                // the timeline starts again after each pass.
                Assert.Equal(new[] { "run", "walk" }, seen.OrderBy(x => x));
                // The count is passed as the message so that a failure shows how many starts were
                // seen.
                Assert.True(starts >= 2, starts.ToString());
                // OnAppThread takes a function, hence the returned 0. After Stop the culler must
                // be gone and the 1.5 set before Play must be restored.
                OnAppThread(app, w =>
                {
                    var cinematic = w.Root.GetChildByName("Stage").GetComponent<CinematicComponent>();
                    cinematic.Stop();
                    Assert.Null(binder.GameObject.GetComponent<AnimationCullerComponent>());
                    Assert.Equal(1.5f, binder.TimeScale);
                    return 0;
                });
            }, "");
        }

        [Fact]
        public void ActorsFollowTheirRoleAndMapsAndCutsJoinTheirTargets()
        {
            // The map file pairs the object path "/Actor" with hero.dae, so the map's binder for
            // Actor gets that file's two clips.
            File.WriteAllText(Path.Combine(dir, "map.json"), "[[\"/Actor\", \"" + Path.Combine(dir, "hero.dae") + "\"]]");
            Play(@"'Wide': { '$type': 'Ixtarex.Engine.GameObject', 'CameraComponent': { '$type': 'Ixtarex.Engine.CameraComponent' } },
                'Close': { '$type': 'Ixtarex.Engine.GameObject', 'CameraComponent': { '$type': 'Ixtarex.Engine.CameraComponent' } },
                'Cut': { '$type': 'Ixtarex.Engine.GameObject', 'CameraCutComponent': { '$type': 'Ixtarex.Engine.CameraCutComponent' } },
                'Role': { '$type': 'Ixtarex.Engine.GameObject', 'LocalPosition': [1, 2, 3], 'CutsceneRoleComponent': { '$type': 'Ixtarex.Engine.CutsceneRoleComponent' },
                    'Arm': { '$type': 'Ixtarex.Engine.GameObject' } },
                'Actor': { '$type': 'Ixtarex.Engine.GameObject', 'CutsceneActorComponent': { '$type': 'Ixtarex.Engine.CutsceneActorComponent' },
                    'Arm': { '$type': 'Ixtarex.Engine.GameObject' } },
                'Map': { '$type': 'Ixtarex.Engine.GameObject', 'AnimationMapComponent': { '$type': 'Ixtarex.Engine.AnimationMapComponent',
                    'Filenames': ['" + Path.Combine(dir, "map.json") + "'] } }", app =>
            {
                // A quarter turn about up, put on the role's Arm; after two frames the actor's own
                // Arm must carry the same local rotation.
                var turn = Quaternion.FromAngleAxis(Angle.FromDegrees(90), Vector3.Up);
                OnAppThread(app, w =>
                {
                    var close = w.Root.GetChildByName("Close").GetComponent<CameraComponent>();
                    // Main camera is asserted before any frame runs, so assigning the cut's camera
                    // must change it at once.
                    w.Root.GetChildByName("Cut").GetComponent<CameraCutComponent>().Camera = close;
                    Assert.Same(close, w.MainCamera);
                    // The free cutscene role is taken by the actor, and then no role is free.
                    w.Root.GetChildByName("Actor").GetComponent<CutsceneActorComponent>().Role = CutsceneRoleComponent.FindAvailableRole(w);
                    // The only role in the level is now taken by Actor, so the search finds none.
                    Assert.Null(CutsceneRoleComponent.FindAvailableRole(w));
                    w.Root.GetChildByName("Role").GetChildByName("Arm").LocalRotation = turn;
                    w.Root.GetChildByName("Map").GetComponent<AnimationMapComponent>().CreateAnimationBinder();
                    // A map with no file list binds nothing.
                    w.Root.AddGameObject(null, "Empty map").AddComponent<AnimationMapComponent>().CreateAnimationBinder();
                    return 0;
                });
                // Two frames pass before the actor's position, arm rotation and binder are read.
                Frames(app, 2);
                OnAppThread(app, w =>
                {
                    var actor = w.Root.GetChildByName("Actor");
                    Assert.Equal(new Vector3(1, 2, 3), actor.WorldPosition);
                    Assert.Equal(turn, actor.GetChildByName("Arm").LocalRotation);
                    var binder = actor.GetComponent<AnimationBinderComponent>();
                    // The binder the map made for Actor has GenerateUniqueID set and both clips of
                    // hero.dae.
                    Assert.True(binder.GenerateUniqueID);
                    Assert.Equal(2, binder.ClipCount);
                    // A cut's camera can be cleared.
                    var cut = w.Root.GetChildByName("Cut").GetComponent<CameraCutComponent>();
                    cut.Camera = null;
                    Assert.Null(cut.Camera);
                    return 0;
                });
            }, "");
        }

        [Fact]
        public void CommanderRunsEachQueuedFrameAtItsTurn()
        {
            Play(@"'Level Components': { '$type': 'Ixtarex.Engine.GameObject', 'CommanderComponent': { '$type': 'Ixtarex.Engine.CommanderComponent' } }", app =>
            {
                var executed = new List<int>();
                var target = OnAppThread(app, w =>
                {
                    var commander = w.Commander;
                    // The handler runs on the application thread and appends frame IDs in the
                    // order the frames are executed.
                    commander.FrameExecuted += (s, f) => executed.Add(f.FrameId);
                    // Frame 0 starts the session; its commands run as it is reached.
                    var start = new CommanderComponent.Frame(0);
                    // Frame 0 sets the state to Initialized and seeds the random source with 7;
                    // frame 3 seeds it again with 9.
                    start.AddCommand("SetState", commander, CommanderComponent.StateType.Initialized, null);
                    start.AddCommand("SetRandomSeed", commander, 7, null);
                    commander.AddFrame(start);
                    var later = new CommanderComponent.Frame(3);
                    later.AddCommand("SetRandomSeed", commander, 9, null);
                    commander.AddFrame(later);
                    return later.FrameId;
                });
                // Each poll goes to the application thread; the wait ends once the commander has
                // moved past frame 3.
                Until(() => OnAppThread(app, w => w.Commander.FrameId > target));
                Assert.Equal(new[] { 0, target }, executed);
                OnAppThread(app, w =>
                {
                    Assert.Equal(new[] { 0, target }, w.Commander.PastFrames.Select(f => f.FrameId));
                    // Equal first values from Random and a new FastRandom seeded with 9 show that
                    // frame 3's seed replaced frame 0's.
                    Assert.Equal(new FastRandom(9).NextUInt(), w.Commander.Random.NextUInt());
                    return 0;
                });
            });
        }

        [Fact]
        public void BinderOfSeveralFilesLoadsTheirBakedPackage()
        {
            // jump.dae holds a single clip, jump, from 0 to 0.5 s.
            File.WriteAllText(Path.Combine(dir, "jump.dae"), "<COLLADA><library_animation_clips><animation_clip id='jump' start='0' end='0.5'/></library_animation_clips></COLLADA>");
            // The package a bake leaves beside the level, named from the binder's path with a hash
            // that is the same in every process.
            var package = Path.Combine(dir, "Test." + (int)HashSum.ComputeHash(".Hero.AnimationBinderComponent") + ".bdae");
            // The package lists hero.dae and jump.dae as animations 1 and 2, and its dictionary
            // keeps only walk from the first and jump from the second, so run is left out.
            File.WriteAllText(package, "<COLLADA><extra><library_animation_packages><animation_package id='default-package'><animations>" +
                "<animation name='1' url='hero.dae' merge='0' /><animation name='2' url='jump.dae' merge='0' /></animations>" +
                "<dictionaries><dictionary id='default' current='1'><clips id='Clips'>" +
                "<clip id='walk' animation='1' clip='walk' /><clip id='jump' animation='2' clip='jump' />" +
                "</clips></dictionary></dictionaries></animation_package></library_animation_packages></extra></COLLADA>");
            // Replacing the closing "'] } }" that Hero gives with no binder text appends jump.dae
            // as the binder's second file.
            Play(Hero().Replace("'] } }", "', '" + Path.Combine(dir, "jump.dae") + "'] } }"), app =>
            {
                // Clips are polled for rather than read at once, as the binder may not have them
                // on the first frames.
                Until(() => OnAppThread(app, w => w.Root.GetChildByName("Hero").GetComponent<AnimationBinderComponent>().ClipCount > 0));
                OnAppThread(app, w =>
                {
                    var binder = w.Root.GetChildByName("Hero").GetComponent<AnimationBinderComponent>();
                    // Only the package's two clips appear, in its order; jump lasts 0.5 s, read as
                    // 500 ms.
                    Assert.Equal(new[] { "walk", "jump" }, Enumerable.Range(0, binder.ClipCount).Select(binder.GetClipName));
                    Assert.Equal(500, binder.GetClipLength(1), 3);
                    return 0;
                });
            });
        }

        [Fact]
        public void SubCinematicPlaysANamedClipOfItsTimelineAndStops()
        {
            // The timeline runs from 0 to 5 s, and its intro clip is the window from 1 s to 1.3 s;
            // run is keyed at 1 s, the start of that window.
            Play(Hero() + @",
                'Stage': { '$type': 'Ixtarex.Engine.GameObject', 'SubCinematicComponent': { '$type': 'Ixtarex.Engine.SubCinematicComponent',
                    'Cinematic': { 'TimeBegin': 0, 'TimeEnd': 5, 'Clips': [ { 'Name': 'intro', 'TimeBegin': 1, 'TimeEnd': 1.3 } ],
                        'ActorGroups': [ { 'GameObject': '/Hero', 'Tracks': [ { 'Property': 'AnimationBinderComponent.CurrentClipName', 'SubProperty': '', 'Keyframes': [
                            { 'Type': 'Keyframe', 'TimeBegin': 0, 'Value': 'walk', 'IsClip': true },
                            { 'Type': 'Keyframe', 'TimeBegin': 1, 'Value': 'run', 'IsClip': true } ] } ] } ] } } }", app =>
            {
                var stops = 0;
                OnAppThread(app, w =>
                {
                    var cinematic = w.Root.GetChildByName("Stage").GetComponent<SubCinematicComponent>();
                    cinematic.CinematicStop += (s, e) => stops++;
                    cinematic.Play("intro");
                    return 0;
                });
                // CinematicStop is raised when the clip window ends.
                Until(() => OnAppThread(app, w => stops > 0));
                OnAppThread(app, w =>
                {
                    var binder = w.Root.GetChildByName("Hero").GetComponent<AnimationBinderComponent>();
                    // The clip ran from 1 s to its end at 1.3 s: the run clip, 0.3 s in.
                    Assert.Equal("run", binder.CurrentClipName);
                    // 1.3 − 1.0 = 0.3 s into the run clip, read as 300 ms with one decimal of
                    // tolerance.
                    Assert.Equal(300, binder.TimeMS, 1);
                    Assert.Equal(1.3f, w.Root.GetChildByName("Stage").GetComponent<SubCinematicComponent>().Time, 3);
                    return 0;
                });
                // Three more frames must raise no second stop once the clip has finished without
                // looping.
                Frames(app, 3);
                Assert.Equal(1, stops);
                // Played with Loop off, then looped before its end: the clip plays again.
                OnAppThread(app, w =>
                {
                    var cinematic = w.Root.GetChildByName("Stage").GetComponent<SubCinematicComponent>();
                    cinematic.Play("intro");
                    cinematic.Loop = true;
                    return 0;
                });
                // Three stops in total means the looping clip must be stopped at least twice more,
                // so a stop has to be raised at the end of each pass.
                Until(() => OnAppThread(app, w => stops >= 3));
            });
        }

        [Fact]
        public void ColladaSceneGivesAnObjectOfEachNodeWithWhatItsRulesAdd()
        {
            // The user's scene file, and the template the level's Collada settings give its doors.
            File.WriteAllText(Path.Combine(dir, "house.dae"), "<COLLADA><library_visual_scenes><visual_scene id='House'>" +
                "<node id='door-1' name='Door_1'><node id='knob' name='Knob'/></node><node id='lamp' name='Lamp'/>" +
                "</visual_scene></library_visual_scenes></COLLADA>");
            // The template gives each object made from it a RoleComponent named Role.
            File.WriteAllText(Path.Combine(dir, "Door.tx"), "{ \"$type\": \"Ixtarex.Engine.GameObject\", \"Role\": { \"$type\": \"Ixtarex.Engine.RoleComponent\" } }");
            // The rule's pattern is a regular expression: "^Door_" matches Door_1 but not Lamp.
            Play(@"'Level Components': { '$type': 'Ixtarex.Engine.GameObject', 'ColladaSettingsComponent': { '$type': 'Ixtarex.Engine.ColladaSettingsComponent',
                'TemplateRules': [ { 'NamePattern': '^Door_', 'TemplateFileName': '" + Path.Combine(dir, "Door.tx") + "' } ] } }", app =>
            {
                OnAppThread(app, w =>
                {
                    // The scene's nodes become the new object's children in file order, and nested
                    // nodes such as Knob become grandchildren.
                    var house = w.Root.AddGameObjectFromFile(Path.Combine(dir, "house.dae"));
                    Assert.Equal(new[] { "Door_1", "Lamp" }, house.Children.Select(c => c.Name));
                    Assert.NotNull(house.GetChildByName("Door_1").GetComponent<RoleComponent>());
                    Assert.Null(house.GetChildByName("Lamp").GetComponent<RoleComponent>());
                    var knob = house.GetChildByName("Door_1").GetChildByName("Knob");
                    Assert.True(house.IsColladaRoot());
                    // Every object made from the scene, at any depth, leads back to the same
                    // Collada root.
                    Assert.Same(house, knob.GetColladaRoot());
                    return 0;
                });
            });
        }

        [Fact]
        public void PerformanceOptionsSetTheColladaFactorysShaderDefines()
        {
            var profiles = Path.Combine(dir, "Profiles.json");
            // The shared section adds FOG and RIM through one space-separated value, and the
            // Generation6 section turns on low-end specular, which appears as LOW_END_SPECULAR.
            File.WriteAllText(profiles, "{ \"shared\": { \"addShaderDefine\": \"FOG RIM\" }, \"Generation6\": { \"lowEndSpecular\": true } }");
            try
            {
                Play("'Profile': { '$type': 'Ixtarex.Tests.Engine.Generation6Profile', 'PerformanceProfileJson': '" + profiles + "' }", app =>
                {
                    // ColladaFactory's defines are static, so the check reads them from the test
                    // thread without going to the application thread.
                    var defines = Enumerable.Range(0, ColladaFactory.GetShaderDefinesCount()).Select(ColladaFactory.GetShaderDefine);
                    // Sorted, because the order in which the defines were added is not checked.
                    Assert.Equal(new[] { "FOG", "LOW_END_SPECULAR", "RIM" }, defines.OrderBy(d => d));
                });
            }
            finally
            {
                // The defines outlive the application, so the finally removes them even when the
                // check fails and later tests start without them.
                foreach (var define in new[] { "FOG", "RIM", "LOW_END_SPECULAR" })
                    ColladaFactory.RemoveShaderDefine(define);
            }
        }
    }
}
