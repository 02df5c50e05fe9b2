// Stand-in for the Android host's Android.App.Activity and ActivityAttribute: an activity holds the
// Intent it was started with; the attribute carries the manifest entry that the launcher declares.
using System;
using Android.Content;
using Android.Content.PM;

namespace Android.App
{
	public class Activity
	{
		public Intent Intent { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Name { get; set; }
		public bool MainLauncher { get; set; }
		public bool ResizeableActivity { get; set; }
		public bool MultiProcess { get; set; }
		public LaunchMode LaunchMode { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
		public string Label { get; set; }
		public string Theme { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
	}
}
