/*
 * Launcher activity that turns an optional "phantomArgs" intent extra into an argument array, puts
 * a path built from MainLoop.Executable first, then runs the base creation and starts the engine
 * loop in activity-create mode. Android does not restart the activity for the configuration
 * changes listed in its attribute.
 */
using System;
using System.IO;
using System.Linq;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Com.Ixtarex.Android;
using Ixtarex.Engine;
using Game;

namespace XaLaunchANMP
{
	[Activity(Name = "com.ixtarex.android.XamarinMainActivity",
		MainLauncher = true,
		ResizeableActivity = false,
		MultiProcess = false,
		LaunchMode = LaunchMode.SingleTop,
		ScreenOrientation = ScreenOrientation.SensorLandscape,
		Label = "@string/icon_label",
		Theme = "@style/Theme.acp.notitlebar.fullscreen",
		ConfigurationChanges = ConfigChanges.Mcc |
		                       ConfigChanges.Mnc |
		                       ConfigChanges.Locale |
		                       ConfigChanges.Touchscreen |
		                       ConfigChanges.Keyboard |
		                       ConfigChanges.KeyboardHidden |
		                       ConfigChanges.Navigation |
		                       ConfigChanges.Orientation |
		                       ConfigChanges.ScreenLayout |
		                       ConfigChanges.UiMode |
		                       ConfigChanges.ScreenSize |
		                       ConfigChanges.SmallestScreenSize |
		                       ConfigChanges.Density |
		                       ConfigChanges.LayoutDirection |
		                       ConfigChanges.FontScale)]
	public class XamarinMainActivity : MainActivity
	{
		public override void OnCreate(Bundle bundle)
		{
			var args = new string[] {};
			var phantomExtra = Intent.GetStringExtra("phantomArgs");
			if (phantomExtra != null)
			{
				// Colon-separated values become separate arguments, so "a:b" gives ["a", "b"].
				args = phantomExtra.Split(':');
			}
			// The combined path (Executable, then ".." twice, not normalized) always comes first,
			// so "a:b" ends up as [path, "a", "b"].
			args = Enumerable.Repeat(Path.Combine(MainLoop.Executable, "..", ".."), 1)
				.Concat(args)
				.ToArray();

			if (typeof(GameDll) == null)
			{
				return;
			}
			var binding = new Bundle();
			// The base receives a new empty Bundle rather than the incoming saved state.
			base.OnCreate(binding);
			MainLoop.Start(MainLoop.ModeType.OnActivityCreate, args, false);
		}
	}
}
