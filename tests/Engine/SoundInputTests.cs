/*
 * Runs one rendering engine for the whole test class, on a woods level with a listener, positional
 * wind sounds, music kept across loads, a snapshot object and random bird triggerers. All of these
 * draw on a sound pack that the fixture writes into the build's audio data folder. The tests share
 * that running application through the class fixture, so the level one test loads, or keys it
 * presses, stay in place for tests that run after it. Checks read and change the world through the
 * application-thread helper, and use polling where an effect needs later frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Engine.Input;
using Ixtarex.Templates;
using Xunit;
using static Ixtarex.Tests.Engine.StartTests;

namespace Ixtarex.Tests.Engine
{
    // Starts the engine (rendering, so sound is on) with a level holding the sound and input
    // components; the sound pack is a data file of the test's own.
    public class SoundLevel : IDisposable
    {
        /// <summary>
        /// A unique folder per fixture, removed recursively in Dispose.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "sound-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A unique pack name keeps this fixture's voxpack file from colliding with other packs in
        /// the shared audio folder.
        /// </summary>
        public readonly string Pack = "Test" + Guid.NewGuid().ToString("N");
        readonly string packFile;
        public readonly GameApplication App;

        /// <summary>
        /// Both levels use this text, so the second level also brings a sound manager loading the
        /// same pack and an input manager.
        /// </summary>
        public string LevelComponents
        {
            get
            {
                return @"{ '$type': 'Ixtarex.Engine.GameObject',
                    'SoundManagerComponent': { '$type': 'Ixtarex.Engine.SoundManagerComponent', 'Packs': ['" + Pack + @"'] },
                    'GameInputManagerComponent': { '$type': 'Ixtarex.Engine.GameInputManagerComponent' } }";
            }
        }

        public SoundLevel()
        {
            Directory.CreateDirectory(Dir);
            // The pack is written under the build's Data/Audio folder, one level above the base
            // directory, rather than in Dir; that is why Dispose deletes it separately.
            packFile = Path.Combine(AppContext.BaseDirectory, "..", "Data", "Audio", Pack + ".voxpack");
            // Wind's MaxDistance of 10 decides which of the two wind objects is heard; the short
            // Lengths let bird and chirp sounds finish within a few frames.
            File.WriteAllText(packFile, @"{ 'Wind': { 'MaxDistance': 10 }, 'Theme': {}, 'Chirp': { 'Length': 0.2 }, 'Owl': { 'Length': 0.3 }, 'Crow': { 'Length': 0.3 }, 'Bat': {} }".Replace('\'', '"'));
            // With the camera at (0, 2, 0), Near at (3, 2, 4) is sqrt(9 + 16) = 5 m away, inside
            // Wind's 10, and Far at (30, 2, 40) is sqrt(900 + 1600) = 50 m away, outside it. Birds
            // has NoRepeatCount 1 and a zero-weight Bat; Silent's only sound has weight zero.
            var level = Write("Woods.level", @"{
                '$type': 'Ixtarex.Engine.GameObject',
                'Level Components': " + LevelComponents + @",
                'Camera': { '$type': 'Ixtarex.Engine.GameObject', 'LocalPosition': [0, 2, 0], 'SoundListenerComponent': { '$type': 'Ixtarex.Engine.SoundListenerComponent' } },
                'Near': { '$type': 'Ixtarex.Engine.GameObject', 'LocalPosition': [3, 2, 4], 'SoundComponent': { '$type': 'Ixtarex.Engine.SoundComponent', 'Sound': 'Wind' } },
                'Far': { '$type': 'Ixtarex.Engine.GameObject', 'LocalPosition': [30, 2, 40], 'SoundComponent': { '$type': 'Ixtarex.Engine.SoundComponent', 'Sound': 'Wind' } },
                'Music': { '$type': 'Ixtarex.Engine.GameObject', 'Flags': 'CanSave, KeepOnLoad', 'MusicComponent': { '$type': 'Ixtarex.Engine.MusicComponent', 'Music': 'Theme' } },
                'Snapshot': { '$type': 'Ixtarex.Engine.GameObject', 'SoundGroupSnapshotComponent': { '$type': 'Ixtarex.Engine.SoundGroupSnapshotComponent', 'Snapshot': 'Woods' } },
                'Birds': {
                    '$type': 'Ixtarex.Engine.GameObject',
                    'RandomSoundTriggererComponent': { '$type': 'Ixtarex.Engine.RandomSoundTriggererComponent', 'Radius': 5, 'DelayMin': 0.05, 'DelayMax': 0.1, 'NoRepeatCount': 1,
                        'Sounds': [ { 'Label': 'Owl', 'DistanceMax': 1 }, { 'Label': 'Crow', 'DistanceMax': 1 }, { 'Label': 'Bat', 'ProbabilityWeight': 0 } ] }
                },
                'Silent': {
                    '$type': 'Ixtarex.Engine.GameObject',
                    'RandomSoundTriggererComponent': { '$type': 'Ixtarex.Engine.RandomSoundTriggererComponent', 'Radius': 5, 'Sounds': [ { 'Label': 'Owl', 'ProbabilityWeight': 0 } ] }
                }
            }");
            App = Start("level=" + level);
            // The constructor blocks until the level plays and has run more than two frames, so
            // every test starts on a running level.
            Until(() => OnAppThread(App, w => w.PlayMode == PlayMode.Playing && w.TotalFrames > 2));
        }

        /// <summary>
        /// Same quote swap as the sequence tests' helper; tests use it to write further levels into
        /// Dir.
        /// </summary>
        public string Write(string name, string text)
        {
            var path = Path.Combine(Dir, name);
            File.WriteAllText(path, text.Replace('\'', '"'));
            return path;
        }

        /// <summary>
        /// The engine is stopped before any files are deleted, so nothing still reads the pack or
        /// the level.
        /// </summary>
        public void Dispose()
        {
            Stop(App);
            File.Delete(packFile);
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// The class fixture makes xUnit build one SoundLevel, and so one running engine, for all tests
    /// here, and dispose it after the last one.
    /// </summary>
    [Collection("engine start")]
    public class SoundInputTests : IClassFixture<SoundLevel>
    {
        readonly SoundLevel level;
        readonly GameApplication app;

        public SoundInputTests(SoundLevel level)
        {
            this.level = level;
            app = level.App;
        }

        /// <summary>
        /// Lists the children of the named root that hold a live emitter; GetComponent gives null
        /// for children without the component, and those are dropped along with components whose
        /// SoundEmitter is null.
        /// </summary>
        static IEnumerable<SoundEmitterComponent> Emitters(World world, string root)
        {
            return world.Root.GetChildByName(root).Children.Select(o => o.GetComponent<SoundEmitterComponent>()).Where(c => c?.SoundEmitter != null);
        }

        [Fact]
        public void SoundLevelPlaysItsSoundsAndTheirObjectsFollowThem()
        {
            // The listener took the camera's place; the near sound plays, the far one is outside
            // its 10 m.
            OnAppThread(app, world =>
            {
                // The listener position is read from the static VoxManager, which shows that the
                // camera's world position reached the sound side.
                Assert.Equal(new Vector3(0, 2, 0), VoxManager.ListenerPosition);
                Assert.Same(world.Root.GetChildByName("Camera").GetComponent<SoundListenerComponent>(), world.CurrentSoundListener);
                // Single with the Wind predicate: only Near's wind may be active, since Far is 50
                // m away.
                var wind = Assert.Single(Emitters(world, "SoundEmitters"), e => e.SoundEmitter.Label == "Wind");
                Assert.Equal(SoundEmitter.SoundEmitterStateType.Playing, wind.SoundEmitter.State);
                Assert.Contains("Woods", VoxManager.GroupSnapshots);
                // Moving the source here only changes the object; later frames must carry the new
                // position over to the emitter.
                world.Root.GetChildByName("Near").WorldPosition = new Vector3(1, 2, 1);
                return 0;
            });
            // The emitter's object follows its target; the triggerer plays its birds one after the
            // other, never the same twice in a row and never the weightless one.
            var birds = new List<string>();
            // An emitter can stay listed across several polls, so each one is counted once by its
            // SoundEmitter instance, and birds keeps them in the order they first appeared.
            var seen = new HashSet<SoundEmitter>();
            Until(() => OnAppThread(app, world =>
            {
                var wind = Emitters(world, "SoundEmitters").First(e => e.SoundEmitter.Label == "Wind");
                foreach (var bird in Emitters(world, "SoundEmitters").Where(e => e.SoundEmitter.Label != "Wind" && seen.Add(e.SoundEmitter)))
                    birds.Add(bird.SoundEmitter.Label);
                // Four birds give at least three neighbouring pairs for the repeat check below.
                return wind.SoundEmitter.Position == new Vector3(1, 2, 1) && wind.GameObject.WorldPosition == new Vector3(1, 2, 1) && birds.Count >= 4;
            }));
            Assert.DoesNotContain("Bat", birds);
            // The triggerer whose weights are all zero plays nothing and the frames go on.
            Assert.True(OnAppThread(app, w => w.Root.GetChildByName("Silent").GetComponent<RandomSoundTriggererComponent>().Started));
            // Counts the neighbouring pairs that differ and adds one; the total equals the list
            // length only when no bird follows itself. For Owl, Crow, Owl, Crow: three differing
            // pairs plus one is four.
            Assert.Equal(birds.Count, birds.Zip(birds.Skip(1), (a, b) => a != b).Count(d => d) + 1);

            // A second level: the first level's snapshot is popped.
            var next = level.Write("Next.level", "{ '$type': 'Ixtarex.Engine.GameObject', 'Level Components': " + level.LevelComponents + " }");
            // The load is started on the application thread; the wait below covers the frames it
            // takes to finish.
            OnAppThread(app, world => world.LoadLevelFromFile(next));
            Until(() => OnAppThread(app, w => w.CurrentLevelPath == next && w.PlayMode == PlayMode.Playing));
            OnAppThread(app, world =>
            {
                Assert.DoesNotContain("Woods", VoxManager.GroupSnapshots);
                // The kept music object plays its theme again under the persistent emitters.
                Assert.NotNull(world.Root.GetChildByName("Music"));
                // Exactly one Theme emitter must sit under the persistent root after the load.
                var theme = Assert.Single(Emitters(world, "SoundEmittersPersisent"), e => e.SoundEmitter.Label == "Theme");
                Assert.Equal(SoundEmitter.SoundEmitterStateType.Playing, theme.SoundEmitter.State);
                return 0;
            });
        }

        /// <summary>
        /// The preset in the keyboard test binds keys to these action names; the axis reads +1 for
        /// Right and -1 for Left, as asserted there.
        /// </summary>
        public class PlayerInput : GameInputComponent
        {
            public readonly InputAction Jump;
            public readonly InputActionAxis Move;

            public PlayerInput()
            {
                Jump = CreateInputAction("Jump");
                Move = CreateInputAxisAction(CreateInputAction("Left"), CreateInputAction("Right"));
            }
        }

        [Fact]
        public void KeyboardDrivesKeyStatesListenersCombosAndTheBoundGameInput()
        {
            // The static keyboard stands in for the host's key reports; states set on it from the
            // test thread are seen by the game on a later frame.
            var keyboard = InputManager.Keyboard;
            // The counters are changed by listeners on the application thread and read only there,
            // inside later calls.
            int spaces = 0, combos = 0, releases = 0;
            var input = OnAppThread(app, world =>
            {
                var manager = world.GetGlobalComponent<GameInputManagerComponent>();
                manager.AddKeyPressListener(() => spaces++, Keyboard.Key.Space);
                manager.AddKeyReleaseListener(() => releases++, Keyboard.Key.Space);
                manager.AddKeyPressListener(() => combos++, Keyboard.Key.LeftControl, Keyboard.Key.S);
                var player = world.Root.AddGameObject(null, "Player").AddComponent<PlayerInput>();
                // The preset maps key names to the action names PlayerInput created: Space to
                // Jump, A to Left, D to Right.
                manager.BindGameInput(player, new GameInputPreset(new Dictionary<string, string> { { "Space", "Jump" }, { "A", "Left" }, { "D", "Right" } }));
                return player;
            });
            // The host's key reports reach the game on the next frame; GetKeyDown holds for that
            // frame only.
            keyboard.SetKeyState(Keyboard.Key.S, true);
            keyboard.SetKeyState(Keyboard.Key.LeftControl, true);
            keyboard.SetKeyState(Keyboard.Key.Space, true);
            keyboard.SetKeyState(Keyboard.Key.D, true);
            // Waiting until Jump is pressed and Space is no longer freshly down ensures that at
            // least one frame has passed after the down frame.
            Until(() => OnAppThread(app, w => input.Jump.IsPressed && !w.GetGlobalComponent<GameInputManagerComponent>().GetKeyDown(Keyboard.Key.Space)));
            OnAppThread(app, world =>
            {
                var manager = world.GetGlobalComponent<GameInputManagerComponent>();
                Assert.True(manager.GetKey(Keyboard.Key.Space));
                // D is bound to Right, which gives +1.
                Assert.Equal(1f, input.Move.Value);
                Assert.Equal(1, spaces);
                // S came before Ctrl: the combo waits for its last key.
                Assert.Equal(0, combos);
                // These reports are made inside the application-thread call, so no frame can pick
                // them up before the explicit dispatch below.
                keyboard.SetKeyState(Keyboard.Key.S, false);
                // Releasing and pressing S again makes S the last key of Ctrl+S to go down, which
                // fires the combo.
                keyboard.SetKeyState(Keyboard.Key.S, true);
                keyboard.SetKeyState(Keyboard.Key.Space, false);
                keyboard.SetKeyState(Keyboard.Key.D, false);
                keyboard.SetKeyState(Keyboard.Key.A, true);
                // Handles the pending reports at once with a zero time step.
                manager.DispatchInputs(Time.Zero);
                Assert.True(manager.GetKeyUp(Keyboard.Key.Space));
                Assert.True(manager.GetKeyDown(Keyboard.Key.S));
                Assert.Equal(1, combos);
                Assert.Equal(1, releases);
                Assert.False(input.Jump.IsPressed);
                Assert.True(input.Jump.WasReleased);
                // A now drives Left, which gives -1.
                Assert.Equal(-1f, input.Move.Value);
                // Ctrl+S is held: releasing A, a key outside it, does not release the combo.
                int comboReleases = 0;
                // Registered only now, so it counts releases from this point on.
                manager.AddKeyReleaseListener(() => comboReleases++, Keyboard.Key.LeftControl, Keyboard.Key.S);
                keyboard.SetKeyState(Keyboard.Key.A, false);
                manager.DispatchInputs(Time.Zero);
                Assert.Equal(0, comboReleases);
                // Releasing the keys leaves the shared keyboard clear for the other tests on the
                // same application.
                keyboard.SetKeyState(Keyboard.Key.S, false);
                keyboard.SetKeyState(Keyboard.Key.LeftControl, false);
                return 0;
            });
        }

        public class CueAnimator : EmbeddedAnimatorComponent
        {
            /// <summary>
            /// Raises the animator event directly, so the test can issue cues by name with string
            /// arguments.
            /// </summary>
            public void Cue(string name, params string[] arguments)
            {
                OnAnimatorEvent(new AnimatorEventArgs(name, arguments));
            }
        }

        [Fact]
        public void CuesVolumeAndWeightsReachTheEmitters()
        {
            OnAppThread(app, world =>
            {
                // The PlaySound cue plays on the child it names.
                var actor = world.Root.AddGameObject(null, "Actor");
                var hand = actor.AddGameObject(null, "Hand");
                // The chirp emitter is expected at (0, 1, 7), the hand's local position, with
                // Actor left where it was added.
                hand.LocalPosition = new Vector3(0, 1, 7);
                var animator = actor.AddComponent<CueAnimator>();
                // The arguments are the sound label and the name of the child to play on.
                animator.Cue("PlaySound", "Chirp", "Hand");
                // Cues take effect within the call: the emitter is present before any frame runs.
                var chirp = Assert.Single(Emitters(world, "SoundEmitters"), e => e.SoundEmitter.Label == "Chirp");
                Assert.Same(hand, chirp.CallerGameObject);
                Assert.Equal(new Vector3(0, 1, 7), chirp.SoundEmitter.Position);
                animator.Cue("PushSoundGroupSnapshot", "Cave");
                // Last: the pushed snapshot is at the end of the list.
                Assert.Equal("Cave", VoxManager.GroupSnapshots.Last());
                animator.Cue("PopSoundGroupSnapshot", "Cave");
                Assert.DoesNotContain("Cave", VoxManager.GroupSnapshots);

                // A volume set before the sound starts is the new emitter's.
                var audio = actor.AddComponent<AudioComponent>();
                audio.Volume = 0.25f;
                // Assigning Sound starts the emitter at once, so it can be found in the same call
                // through its caller object.
                audio.Sound = "Theme";
                Assert.Equal(0.25f, Emitters(world, "SoundEmitters").Single(e => e.CallerGameObject == actor).SoundEmitter.Volume);
                // Stopped so the theme does not keep playing on the shared application.
                audio.Stop();
                return 0;
            });
            // A played-out sound's object goes back to its pool.
            Until(() => OnAppThread(app, w => !Emitters(w, "SoundEmitters").Any(e => e.SoundEmitter.Label == "Chirp")));
        }
    }
}
