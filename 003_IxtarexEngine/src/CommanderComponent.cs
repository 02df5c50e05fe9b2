/*
 * Runs a lockstep frame clock for the world: commands are grouped into numbered frames, and each
 * update executes the pending frame whose id equals the current id before advancing the id and
 * timestamp. AddCommand and AddFrame fill the FutureFrames queue, CommanderUpdate drains it
 * through ExecuteFrame, and Frame.Execute brackets every RPC with BeginCommand and EndCommand so
 * IsSubCommand can tell nested calls from top-level ones. The seed, timestamp and state are set
 * through remote commands, which return early when CheckAndInvoke reports the call was handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Ixtarex.Aspects;
using System.Threading;
using Ixtarex.Sequences;

namespace Ixtarex.Engine
{
    [Component("Commander", true)]
    [KeepInHeadlessMode(true)]
    public class CommanderComponent : Component, IFastAccess
    {
        // Public Properties

        public Queue<Frame> FutureFrames { get; private set; }
        public Queue<Frame> PastFrames { get; private set; }
        public int FrameId { get; private set; }
        public bool IsExecutingFrame { get; private set; }
        /// <summary>
        /// The getter calls EnsureDeterministic before handing out the generator, while the setter
        /// assigns the field directly.
        /// </summary>
        public FastRandom Random { get { this.EnsureDeterministic(); return this.random; } private set { this.random = value; } }
        public DateTime TimeStamp { get; private set; }
        public StateType State { get; private set; }
        public bool IsInitialized { get { return this.State == StateType.Initialized; } }

        // Public Delegates

        public delegate void FrameFunction(object sender, Frame frame);

        // Public Events

        public event FrameFunction ExecutingFrame;
        public event FrameFunction FrameExecuted;
        public event FrameFunction FrameFailed;
        public event FrameFunction FrameAdded;

        // Constructor

        public CommanderComponent()
        {
            this.State = StateType.Uninitialized;
            // Seed 0 is used until SetRandomSeed supplies another one.
            this.Random = new FastRandom(0);
            this.FutureFrames = new Queue<Frame>();
            this.PastFrames = new Queue<Frame>();
        }

        // Commands

        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Any, true)]
        public void LoadLevelFromStream(byte[] data, CancellationToken ct, RemoteSource context = null)
        {
            // Source validation comes before the remote dispatch, so both the forwarded path and
            // the local path are checked.
            this.ValidateRestrictedCommandSource(context, "LoadLevelFromStream");

            // Execute the remote command
            if (this.RemoteCommand("LoadLevelFromStream", "D:\\Trunk\\Engine\\Engine\\Component\\CommanderComponent.cs", "LoadLevelFromStream", 111).CheckAndInvoke(data, ct))
                return;

            // The byte array is wrapped in a stream that is disposed once the load returns.
            using (var stream = new MemoryStream(data))
                this.World.LoadLevelFromStream(stream, ct);
        }

        // Shared Commands

        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Any, true)]
        public void SetRandomSeed(int seed, RemoteSource context = null)
        {
            this.ValidateRestrictedCommandSource(context, "SetRandomSeed");

            // Execute the remote command
            if (this.RemoteCommand("SetRandomSeed", "D:\\Trunk\\Engine\\Engine\\Component\\CommanderComponent.cs", "SetRandomSeed", 127).CheckAndInvoke(seed))
                return;

            this.Random = new FastRandom(seed);
            // The seed is kept so ResetRandomSeedFromTemporary can rebuild the same sequence. For
            // example, after SetRandomSeed(42) and some draws, the reset starts again from
            // FastRandom(42).
            this.temporarySeed = seed;
        }

        public void ResetRandomSeedFromTemporary()
        {
            this.Random = new FastRandom(this.temporarySeed);
        }

        /// <summary>
        /// Sets the timestamp locally, without source validation or remote dispatch, and always
        /// reports success.
        /// </summary>
        public bool SetTimeStampAfterReconnect(DateTime time)
        {
            this.TimeStamp = time;
            return true;
        }

        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Any, true)]
        public void SetTimeStamp(DateTime time, RemoteSource context = null)
        {
            this.ValidateRestrictedCommandSource(context, "SetTimeStamp");

            // Execute the remote command
            if (this.RemoteCommand("SetTimeStamp", "D:\\Trunk\\Engine\\Engine\\Component\\CommanderComponent.cs", "SetTimeStamp", 151).CheckAndInvoke(time))
                return;

            this.TimeStamp = time;
        }

        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Any, true)]
        public void SetState(StateType state, RemoteSource context = null)
        {
            this.ValidateRestrictedCommandSource(context, "SetState");

            // Execute the remote command
            if (this.RemoteCommand("SetState", "D:\\Trunk\\Engine\\Engine\\Component\\CommanderComponent.cs", "SetState", 162).CheckAndInvoke(state))
                return;

            this.State = state;
        }

        // Shared functions

        public void Seek(int frameId)
        {
            if (frameId < this.FrameId)
                return; // Only go forward in time

            // For example, with FrameId 10, Seek(14) asks for 5 frames. Math.Max keeps any larger
            // request already in place.
            int frames = frameId - this.FrameId + 1;
            this.World.MinConstantFramesInOneUpdate = Math.Max(this.World.MinConstantFramesInOneUpdate, frames);
            this.World.EnsureTotalTimeValidity = true;
        }

        public void AddCommand(RPC command)
        {
            // Create or add to future frame
            if (this.FutureFrames.Count == 0)
            {
                // Create frame with next frame
                var frame = new Frame(this.FrameId + 1);
                frame.Commands.Enqueue(command);
                this.AddFrame(frame);
            }
            else
            {
                // Add to first pending frame
                this.FutureFrames.Peek().Commands.Enqueue(command);
            }
        }

        public void AddFrame(Frame frame)
        {
            // A frame with id 0 restarts the timeline: the queues are cleared, the id becomes 0
            // and the state becomes Uninitialized, and then the frame is queued. Any other frame
            // at or behind the current id is dropped. Frames are appended in arrival order and
            // never sorted.
            if (frame.FrameId == 0)
                this.Reset();
            else if (frame.FrameId <= this.FrameId)
                return; // old frame

            this.FutureFrames.Enqueue(frame);

            // Notify
            if (FrameAdded != null)
                FrameAdded.Invoke(this, frame);
        }

        // Functions

        public override void OnStart()
        {
            base.OnStart();
            this.Reset();
        }

        public void Reset()
        {
            this.FrameId = 0;
            this.State = StateType.Uninitialized;
            // Fresh queues are assigned rather than cleared, so a reference taken before Reset
            // still sees the old contents.
            this.FutureFrames = new Queue<Frame>();
            this.PastFrames = new Queue<Frame>();
        }

        /// <summary>
        /// Only the head frame is examined, and it runs only when its id equals FrameId. A head
        /// frame with a later id waits. The counter advances only when the state is Initialized and
        /// either frames are pending or the world does not follow another side's flow. A null
        /// Synchronization makes the `!= false` test true, so the clock runs freely.
        /// </summary>
        public void CommanderUpdate()
        {
            if (!this.Active)
                return;

            // Execute frame
            if (this.FutureFrames.Count > 0 && this.FutureFrames.Peek().FrameId == this.FrameId)
                this.ExecuteFrame(this.FutureFrames.Dequeue());

            // Increase time stamp, frame; a side that follows another's command flow waits for its
            // frames
            if (this.IsInitialized && (this.FutureFrames.Count > 0 || this.World.Synchronization?.ControlsCommandFlow != false))
            {
                this.FrameId++;
                this.TimeStamp = this.TimeStamp.AddSeconds(this.World.ConstantDeltaTime.Seconds);
            }
        }

        bool isExecutingCommand;
        int commandDepht = 0;
        string previousCommandName;
        /// <summary>
        /// Every call raises the depth. The first call after BeginCommand sees depth 1 and returns
        /// false, and later calls within the same command return true. Outside a command the result
        /// is always false.
        /// </summary>
        public bool IsSubCommand(string name)
        {
            commandDepht++;
            var executingSubcommand = isExecutingCommand && commandDepht != 1;
            previousCommandName = name;
            return executingSubcommand;
        }

        public void BeginCommand()
        {
            isExecutingCommand = true;
            // Resetting the depth here makes each RPC's first IsSubCommand call count as
            // top-level.
            commandDepht = 0;
        }
        public void EndCommand()
        {
            isExecutingCommand = false;
        }

        // Private

        void ExecuteFrame(Frame frame)
        {
            this.IsExecutingFrame = true;
            // Execute frame
            if (ExecutingFrame != null)
                ExecutingFrame(this, frame);

            // Execute leaves only the commands that succeeded in the queue. A frame whose commands
            // all failed, or that had none, is therefore not recorded in PastFrames.
            var succeded = frame.Execute(this);
            if (frame.Commands.Count > 0)
                this.PastFrames.Enqueue(frame);

            // Execution Notifications
            if (succeded && FrameExecuted != null)
                FrameExecuted(this, frame);
            // FrameFailed fires if any command threw. IsExecutingFrame stays true while all three
            // events run.
            if (!succeded && FrameFailed != null)
                FrameFailed(this, frame);
            this.IsExecutingFrame = false;
        }

        FastRandom random;
        int temporarySeed;

        // Things

        public class Frame
        {
            public Frame(int frameId)
            {
                this.FrameId = frameId;
                this.Commands = new Queue<RPC>();
            }

            public void AddCommand(string name, Component component, params object[] args)
            {
                this.Commands.Enqueue(new RPC(name, component, args));
            }

            public int FrameId { get; private set; }

            public Queue<RPC> Commands { get; set; }

            public bool Execute(CommanderComponent commander)
            {
                // The loop count is fixed before the first command runs, so commands put back at
                // the tail are not run again. Successful commands return to the queue in their
                // original order and failed ones are dropped. Exceptions are swallowed, and
                // EndCommand runs after the try/catch either way.
                bool allSucceded = true;
                // Go over all commands to execute
                for (int count = this.Commands.Count; count > 0; count--)
                {
                    var rpc = this.Commands.Dequeue();
                    
                    commander.BeginCommand();
                    try
                    {
                        rpc.Execute();
                        this.Commands.Enqueue(rpc);
                    }
                    catch (Exception)
                    {
                        allSucceded = false;
                    }

                    commander.EndCommand();
                }
                return allSucceded;
            }
        }

        /// <summary>
        /// IsInitialized checks for Initialized, and CommanderUpdate advances the frame id only in
        /// that state. Reset returns the state to Uninitialized, and the remote SetState is the
        /// only way back.
        /// </summary>
        public enum StateType
        {
            Uninitialized,
            Initialized
        }
    }
}
