/*
 * A sequence action that pops a sound group snapshot by label through VoxManager. The label comes
 * from a fixed property or, while that property is empty, from a Label input parameter that the
 * block adds to itself. Run reads whichever source applies, skips the pop when the result is null
 * or empty, and always continues to out.
 */
using System;
using Ixtarex.Sequences;

namespace Ixtarex.Engine
{
	[SequenceBlock("Pop Sound Group Snapshot", "Action")]
	public class PopSoundGroupSnapshotBlock : ActionBlock
	{
		string label;

		Connection inConnection, outConnection;

		Connection labelConnection;

		public PopSoundGroupSnapshotBlock()
		{
			Text = "Pop Audio Group Snapshot";
			inConnection = AddInput("in");
			outConnection = AddOutput("out");
			labelConnection = null;
			// Going through the property makes the constructor add the Label parameter, because
			// the label is empty.
			Label = "";
		}

		public override void Run(Connection input, IScriptContext context, RunResult result)
		{
			var outLabel = GetLabel(context);
			if (!string.IsNullOrEmpty(outLabel))
				VoxManager.PopGroupSnapshot(outLabel);
			
			result.Set(outConnection, BehaviorTreeFlowResult.Success, true);
		}

		private string GetLabel(IScriptContext context)
		{
			// A connected parameter takes precedence; a value that isn't a string becomes null, so
			// the pop is skipped.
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
			// An empty label adds the parameter once; a non-empty one removes it. Example: "" adds
			// it, "Music" removes it, and setting "" again adds a new one.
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
			// Raised after the connections are updated, so listeners see the block's current set
			// of inputs.
			OnChanged();
		}
	}
}
