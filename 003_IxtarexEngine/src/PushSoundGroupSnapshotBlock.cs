/*
 * A sequence action that pushes a sound group snapshot by label through VoxManager. The label is
 * either the fixed Label property or, while that property is empty, a Label input parameter added
 * to the block. Run reads the applicable source, does nothing when the label is null or empty, and
 * always signals out.
 */
using System;
using Ixtarex.Sequences;

namespace Ixtarex.Engine
{
	[SequenceBlock("Push Sound Group Snapshot", "Action")]
	public class PushSoundGroupSnapshotBlock : ActionBlock
	{
		string label;

		Connection inConnection, outConnection;

		Connection labelConnection;

		public PushSoundGroupSnapshotBlock()
		{
			Text = "Push Group Snapshot";
			inConnection = AddInput("in");
			outConnection = AddOutput("out");
			labelConnection = null;
			// Setting the label through the property makes an empty label add the Label parameter
			// during construction.
			Label = "";
		}

		public override void Run(Connection input, IScriptContext context, RunResult result)
		{
			var outLabel = GetLabel(context);
			if (!string.IsNullOrEmpty(outLabel))
				VoxManager.PushGroupSnapshot(outLabel);
			
			result.Set(outConnection, BehaviorTreeFlowResult.Success, true);
		}

		private string GetLabel(IScriptContext context)
		{
			// A connected parameter wins over the property; a value that isn't a string yields
			// null and the push is skipped.
			return labelConnection != null && labelConnection.Connected ? labelConnection.GetValue(context) as string : this.label;
		}

		[BlockProperty]
		public string Label
		{
			get { return this.label; }
			set { label = value; OnLabelChanged(); }
		}

		void OnLabelChanged()
		{
			// The parameter exists exactly while the label is empty. Example: "" adds it,
			// "Ambience" removes it, and "" again adds a new connection.
			if (string.IsNullOrEmpty(Label))
			{
				if (labelConnection == null)
					labelConnection = AddParameter("Label", typeof(string), false);
			}
			else if (labelConnection != null)
			{
				RemoveConnection(labelConnection);
				labelConnection = null;
			}
			// Notifies listeners only after the connections match the new label.
			OnChanged();
		}
	}
}
