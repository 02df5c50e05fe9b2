// Stand-in for the Android host's Android.Content.PM enums that the launcher's manifest entry names,
// with Android's values.
using System;

namespace Android.Content.PM
{
	public enum LaunchMode
	{
		SingleTop = 1,
	}

	public enum ScreenOrientation
	{
		SensorLandscape = 6,
	}

	[Flags]
	public enum ConfigChanges
	{
		Mcc = 0x1,
		Mnc = 0x2,
		Locale = 0x4,
		Touchscreen = 0x8,
		Keyboard = 0x10,
		KeyboardHidden = 0x20,
		Navigation = 0x40,
		Orientation = 0x80,
		ScreenLayout = 0x100,
		UiMode = 0x200,
		ScreenSize = 0x400,
		SmallestScreenSize = 0x800,
		Density = 0x1000,
		LayoutDirection = 0x2000,
		FontScale = 0x40000000,
	}
}
