using System;

namespace Ixtarex.Engine
{
	/// <summary>
	/// A part of a parent's progress: 0..1 here is reported as start..start+length to the parent.
	/// </summary>
	public class ChildProgress : IProgress<float>
	{
		readonly IProgress<float> parent;
		readonly float start;
		readonly float length;

		ChildProgress(IProgress<float> parent, float start, float length)
		{
			this.parent = parent;
			this.start = start;
			this.length = length;
		}

		/// <summary>
		/// Null when there is no parent to report to, so callers keep skipping the reports.
		/// </summary>
		public static IProgress<float> FromParent(IProgress<float> parent, float start, float length)
		{
			return parent == null ? null : new ChildProgress(parent, start, length);
		}

		public void Report(float value)
		{
			parent.Report(start + value * length);
		}
	}
}
