/*
 * Runs the engine headless on a generated level whose keeper object loads a sequence file, then
 * checks the result from the test thread. One test walks a sequence through two states and checks
 * the sound group snapshots its blocks push and pop, then points a second keeper at the same path.
 * The other test feeds a malformed file and waits for the load error in the captured log. Each
 * test writes its files into the per-test folder from the base class and stops the application in
 * a finally block, even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Xunit;

namespace Ixtarex.Tests.Engine
{
    [Collection("engine start")]
    public class SequenceJobTests : LoggedStartTests
    {
        /// <summary>
        /// Each instance gets a fresh temporary folder with the seq prefix and starts capturing log
        /// entries; disposal removes both.
        /// </summary>
        public SequenceJobTests() : base("seq")
        {
        }

        /// <summary>
        /// Single quotes become double quotes, so JSON and XML can sit in C# verbatim strings
        /// without escaping; the full path returned is what the level and sequence refer to.
        /// </summary>
        string Write(string name, string text)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text.Replace('\'', '"'));
            return path;
        }

        // Starts the engine headless, as the Android host does, on a level holding a sound manager,
        // a door and a keeper that runs the sequence.
        GameApplication Start(string sequence)
        {
            // The sequence path is spliced straight into the SequencePath string value, so the
            // keeper loads exactly the file the caller wrote.
            var level = Write("Hall.level", @"{
                '$type': 'Ixtarex.Engine.GameObject',
                'Level Components': { '$type': 'Ixtarex.Engine.GameObject', 'SoundManagerComponent': { '$type': 'Ixtarex.Engine.SoundManagerComponent' } },
                'Door': { '$type': 'Ixtarex.Engine.GameObject' },
                'Keeper': { '$type': 'Ixtarex.Engine.GameObject', 'SequenceComponent': { '$type': 'Ixtarex.Engine.SequenceComponent', 'SequencePath': '" + sequence + @"' } }
            }");
            return StartTests.Start("headless:level=" + level);
        }

        static void Stop(GameApplication app) => StartTests.Stop(app);

        static void Until(Func<bool> condition) => StartTests.Until(condition);

        /// <summary>
        /// The read runs on the application thread and its exception is rethrown here, so
        /// assertions made inside it fail this test.
        /// </summary>
        static T OnAppThread<T>(GameApplication app, Func<World, T> read) => StartTests.OnAppThread(app, read);

        [Fact]
        public void SequenceMovesBetweenStatesAndRunsItsBlocksOnTheLevel()
        {
            // Guid-based labels keep these snapshots apart from every other entry in the static
            // VoxManager snapshot list.
            string held = "held-" + Guid.NewGuid(), hall = "hall-" + Guid.NewGuid();
            // The Closed state pushes a snapshot and plays a sound on the door; the first frame's
            // UpdateState leads to Open, which stops the sound and pops the snapshot held before.
            var seq = Write("Door.seq", @"<sequence start='Closed'>
              <block id='door' type='Game Object'><property name='Path' value='/Door'/></block>
              <block id='push' type='Push Sound Group Snapshot'><property name='Label' value='" + hall + @"'/></block>
              <block id='play' type='Play Sound'><property name='Label' value='creak'/></block>
              <block id='stop' type='Stop Sound'/>
              <block id='pop' type='Pop Sound Group Snapshot'><property name='Label' value='" + held + @"'/></block>
              <link from='door.get' to='play.GameObject'/>
              <link from='push.out' to='play.in'/>
              <link from='play.Emitter' to='stop.Emitter'/>
              <link from='stop.out' to='pop.in'/>
              <state name='Closed' enter='push.in'><on event='UpdateState' goto='Open'/></state>
              <state name='Open' enter='stop.in'/>
            </sequence>");
            // Pushed before the start so the Open state's pop has a snapshot to remove; its
            // disappearance is what the test waits for.
            VoxManager.PushGroupSnapshot(held);

            var app = Start(seq);
            try
            {
                // The null-conditional yields null until the Keeper object exists, so polls made
                // before the level loads do not throw.
                Func<World, string> state = w => w.Root.GetChildByName("Keeper")?.GetComponent<SequenceComponent>().State;
                Until(() => OnAppThread(app, state) == "Open");
                // held is gone only if Open's enter chain ran stop and then pop; hall still being
                // listed shows that Closed's push was not undone.
                Until(() => !VoxManager.GroupSnapshots.Contains(held));
                Assert.Contains(hall, VoxManager.GroupSnapshots);

                // Another keeper on the same file is served the loaded sequence from the world's
                // cache, though the file no longer holds it.
                File.WriteAllText(seq, "<sequence");
                var keeper = Write("Keeper.tx", @"{ '$type': 'Ixtarex.Engine.GameObject', 'SequenceComponent': { '$type': 'Ixtarex.Engine.SequenceComponent', 'SequencePath': '" + seq + @"' } }");
                // The object must be added on the application thread; naming it Second lets the
                // next poll find it.
                OnAppThread(app, w => w.Root.AddGameObjectFromFile(keeper, "Second", null, null, CreateOptions.None));
                // Reaching Open proves the second keeper got the full two-state sequence, since
                // the file now holds only an unclosed tag.
                Until(() => OnAppThread(app, w => w.Root.GetChildByName("Second").GetComponent<SequenceComponent>().State) == "Open");
            }
            finally
            {
                // Stopping first means no frame runs between the pops; hall is popped twice, once
                // for each keeper that entered Closed and pushed it.
                Stop(app);
                VoxManager.PopGroupSnapshot(hall);
                VoxManager.PopGroupSnapshot(hall);
            }
        }

        [Fact]
        public void MalformedSequenceFailsItsLoadWithASequenceException()
        {
            // The unclosed root element makes the XML parse fail.
            var app = Start(Write("Broken.seq", "<sequence start='Closed'>"));
            try
            {
                Until(() =>
                {
                    // The load fails on the application thread and is reported through the log, so
                    // the test polls the captured entries under the same lock the logger takes.
                    // The expected shape is a SequenceException wrapping an exception that in turn
                    // wraps the XmlException.
                    lock (entries)
                        return entries.Any(e => e.Exception is SequenceException s && s.Message.StartsWith("Could not load sequence") && s.InnerException.InnerException is XmlException);
                });
            }
            finally
            {
                Stop(app);
            }
        }
    }
}
