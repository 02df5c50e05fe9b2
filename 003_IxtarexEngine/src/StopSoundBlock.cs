/*
 * A sequence action that stops the emitter supplied on its Emitter input, fading by the Fade
 * property, and then continues to out.
 */
using System;
using Ixtarex.Sequences;

namespace Ixtarex.Engine
{
	[SequenceBlock("Stop Sound", "Action")]
	public class StopSoundBlock : ActionBlock
	{
		Connection inConnection, outConnection;
		Connection emitterConnection;

		public StopSoundBlock()
		{
			Text = "Stop Sound";
			inConnection = AddInput("in");
			outConnection = AddOutput("out");

			emitterConnection = AddParameter("Emitter", typeof(SoundEmitter), false);
		}

        public override void Init()
        {
            base.Init();
        }

        /// <summary>
        /// Nothing is set up per context; the block keeps no per-context state.
        /// </summary>
        public override void Init(IScriptContext context)
        {
        }

		/// <summary>
		/// Passed unchanged to SoundEmitter.Stop on every run.
		/// </summary>
		[BlockProperty]
		public float Fade { get; set; }

		public override void Run(Connection input, IScriptContext context, RunResult result)
		{
			// A null or non-emitter input stops nothing, but flow still goes to out.
			var emitter = emitterConnection.GetValue(context) as SoundEmitter;
			if (emitter != null)
				emitter.Stop(Fade);

			result.Set(outConnection, BehaviorTreeFlowResult.Success, true);
		}
	}
}
