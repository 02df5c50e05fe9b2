/*
 * A sequence action block that plays a labelled sound on a game object, optionally at a position,
 * and outputs the resulting emitter. Init(context) subscribes the context to the block's
 * EventTriggered, and OnStop unsubscribes it. Run hooks the emitter's StateChanged only when the
 * Stopped output is connected. Emitter_StateChanged then raises EventTriggered on that output when
 * the emitter reaches Stopped.
 */
using System;
using System.Collections.Generic;
using Ixtarex.Sequences;

namespace Ixtarex.Engine
{
	[SequenceBlock("Play Sound", "Action")]
	public class PlaySoundBlock : ActionBlock
	{
		protected Connection inConnection, outConnection, stoppedConnection, gameObjectConnection, positionConnection;
		protected SequenceProperty<string> labelProperty;
		protected Connection emitterConnection;

		public PlaySoundBlock()
		{
			Text = "Play Sound";
			inConnection = AddInput("in");
			outConnection = AddOutput("out");
			stoppedConnection = AddEventOutput("Stopped");
			gameObjectConnection = AddParameter("GameObject", typeof(GameObject), false);
			positionConnection = AddParameter("Position", typeof(Vector3), true);
			emitterConnection = AddResult("Emitter", typeof(SoundEmitter));
			
			labelProperty = AddProperty<string>("Label", true);
			labelProperty.DefaultValue = "";
		}

		public override void Init()
		{
			base.Init();
		}

		public override void Init(IScriptContext context)
		{
			EventTriggered += context.scriptContext_EventTriggered;
		}

		public override void OnStop(IScriptContext context)
		{
			base.OnStop(context);
			if (context != null)
				EventTriggered -= context.scriptContext_EventTriggered;
		}

		/// <summary>
		/// A virtual hook for how playback starts. A null pos uses the audio overload without a
		/// position; otherwise pos.Value is passed as the position.
		/// </summary>
		public virtual SoundEmitter PlaySound(IScriptContext context, GameObject go, string label, Vector3? pos = null)
		{
			return pos.HasValue ? go.World.Audio.PlaySound(go, label, pos.Value) : go.World.Audio.PlaySound(go, label);
		}

		public override void Run(Connection input, IScriptContext context, RunResult result)
		{
			// A null or empty label skips playback, and the Emitter result is then not set, but
			// flow still goes to out.
			var outLabel = labelProperty.ImmediateValue;
			if (!string.IsNullOrEmpty(outLabel))
			{
				GameObject go = null;
				// An unconnected GameObject input falls back to the script owner's game object; a
				// connected value that isn't a GameObject becomes null.
				if (gameObjectConnection.Connected)
					go = gameObjectConnection.GetValue(context) as GameObject;
				else
					go = context.GetScriptOwner().GetGameObject() as GameObject;

				SoundEmitter outputEmitter = null;
				if (positionConnection.Connected)
					outputEmitter = PlaySound(context, go, outLabel, (Vector3)positionConnection.GetValue(context));
				else
					outputEmitter = PlaySound(context, go, outLabel);

				if (outputEmitter != null)
				{
					// Subscribes only when Stopped is connected, so the emitter raises nothing
					// through this block otherwise.
					if (stoppedConnection.Connected)
						outputEmitter.StateChanged += Emitter_StateChanged;
				}
				// The result is written even when the emitter is null, which replaces any earlier
				// value for this context.
				emitterConnection.SetValue(outputEmitter, context);
			}

			result.Set(outConnection, BehaviorTreeFlowResult.Success, true);
		}
		

		private void Emitter_StateChanged(object sender, SoundEmitter.SoundEmitterStateChangeEventArgs e)
		{
			switch (e.State) {
				case SoundEmitter.SoundEmitterStateType.Stopped:
					// Every context subscribed in Init receives this, because the block holds one
					// event for all contexts; it reports the Stopped output with an empty value
					// map.
					if (EventTriggered != null)
						EventTriggered(this, new EventTriggeredEventArgs(stoppedConnection, null, new Dictionary<Connection, object>()));
					break;
			}
		}
		
		public event EventTriggeredEventHandler EventTriggered;
	}
}
