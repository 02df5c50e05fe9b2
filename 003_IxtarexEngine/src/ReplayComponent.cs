/*
 * Records the commander's executed frames into a Replay, or plays a loaded Replay back by queueing
 * its frames on the commander. The component starts in Record mode. LoadReplay switches to Play
 * and, if the world is not running yet, defers queueing to the next OnUpdate. Tag queries answer
 * from currentReplay, which in Play mode becomes the loaded replay once it is queued.
 */
using System;
using System.Collections.Generic;
using Ixtarex.Templates;
using System.Linq;
using System.IO;
using Ixtarex.Engine;

namespace Ixtarex.Engine
{
	[KeepInHeadlessMode(true)]
	[Component("Replay", true)]
	public class ReplayComponent : Component
	{
		public enum ReplayModeType
		{
			Record,
			Play
		}

		public delegate void ReplayEvent(object sender);

		public ReplayModeType ReplayMode
		{
			get;
			private set;
		}

		public event ReplayEvent OnReplayStarted;
		public event ReplayEvent OnReplayCompleted;

		private Replay currentReplay;

		private Replay replayToPlay;

		public override void OnStart()
		{
			base.OnStart();

			ReplayMode = ReplayModeType.Record;

			currentReplay = new Replay();

			// Frames executed before this component started are fed through the handler first, so
			// the recording covers them before live frames arrive through the event.
			foreach (CommanderComponent.Frame frame in this.World.Commander.PastFrames)
			{
				Commander_FrameExecuted(this.World.Commander, frame);
			}

			this.World.Commander.FrameExecuted += Commander_FrameExecuted;
			this.World.LoadedScene += Scene_LoadedScene;
		}

		private void Scene_LoadedScene(object sender, EventArgs e)
		{
			// Only once something has been recorded and an init frame exists is the
			// synchronization init frame sent through the same handler; in Play mode this only
			// runs the completion check.
			if (currentReplay != null && currentReplay.Frames.Any() && this.World.Synchronization.InitFrame != null)
			{
				Commander_FrameExecuted(this.World.Commander, this.World.Synchronization.InitFrame);
			}
		}

		public override void OnStop()
		{
			base.OnStop();

			this.World.Commander.FrameExecuted -= Commander_FrameExecuted;
			this.World.LoadedScene -= Scene_LoadedScene;
		}

		private void Commander_FrameExecuted(object sender, CommanderComponent.Frame frame)
		{
			if (ReplayMode == ReplayModeType.Record)
			{
				currentReplay.AddFrame(frame);
			}
			else
			{
				// Completion is raised on each executed frame that leaves the commander's queue
				// empty, so it can fire more than once.
				if (ReplayMode == ReplayModeType.Play && (sender as CommanderComponent).FutureFrames.Count == 0)
				{
					if (OnReplayCompleted != null)
					{
						OnReplayCompleted(this);
					}
				}
			}
		}

		public override void OnUpdate()
		{
			base.OnUpdate();

			if (ReplayMode == ReplayModeType.Play)
			{
				if (replayToPlay != null)
				{
					InitReplay(replayToPlay);
					replayToPlay = null;
				}
			}
		}

		public void SaveReplayToFile(string path)
		{
			// FileMode.Create overwrites an existing file; only the used segment of the packed
			// buffer is written.
			using (FileStream file = new FileStream(path, FileMode.Create))
			{
				ArraySegment<byte> currentReplayContents = currentReplay.Serialize(new BitStream(this.World.SceneSerializersSettings, BitStream.AccessMode.Write)).Pack();

				file.Write(currentReplayContents.Array, currentReplayContents.Offset, currentReplayContents.Count);
			}
		}

		public Replay GetReplay()
		{
			return currentReplay;
		}

		public void LoadReplay(Replay replay)
		{
			ReplayMode = ReplayModeType.Play;

			// Replaced by an empty replay until InitReplay runs, so tag queries return nothing in
			// between. The started event fires immediately even when queueing is deferred.
			currentReplay = new Replay();

			if (this.World.IsRunning)
			{
				InitReplay(replay);
			}
			else
			{
				replayToPlay = replay;
			}

			if (OnReplayStarted != null)
			{
				OnReplayStarted(this);
			}
		}

		private void InitReplay(Replay replay)
		{
			// Only Frames are queued; the replay's InitializationFrame is not added to the
			// commander.
			foreach (CommanderComponent.Frame frame in replay.Frames)
			{
				this.World.Commander.AddFrame(frame);
			}

			currentReplay = replay;
		}

		public void AddTagAtCurrentFrame(String tag)
		{
			// Ignored in Play mode; the tag records the commander's current frame id.
			if (ReplayMode == ReplayModeType.Record)
			{
				currentReplay.AddTag(tag, this.World.Commander.FrameId);
			}
		}

		public bool HasTag(String tag)
		{
			return currentReplay.HasTag(tag);
		}

		public IEnumerable<int> GetTaggedFrames(String tag)
		{
			return currentReplay.GetTaggedFrames(tag);
		}

		public Time TimeLeft
		{
			get
			{
				var commander = this.World.Commander;
				if (commander.FutureFrames.Count > 0)
				{
					int futureFrameId = commander.FutureFrames.Last().FrameId;
					// Example: last queued frame 130, current frame 100 and a constant delta of
					// 1/60 s give 30 × 1/60 = 0.5 s. A current id past the last queued id clamps
					// to zero.
					return ((float)GameMath.Max(0, futureFrameId - commander.FrameId)) * this.World.ConstantDeltaTime;
				}
				else
				{
					return Time.Zero;
				}
			}
		}
	}
}
