// Stand-in for the host's device information: the platform and machine this process runs on (an
// engine started by the Android launcher's activity runs on Android, as its host plays that part),
// and the screen of the screen render target at a fixed density of 160 dots per inch.
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	public static class PlatformInfo
	{
		public enum PlatformType
		{
			Unknown,
			Win32,
			Windows,
			Windows8,
			WindowsPhone8,
			Wp8,
			Linux,
			Android,
			iOS,
		}

		public static PlatformType CurrentPlatform
		{
			get
			{
				if(OperatingSystem.IsAndroid() || MainLoop.Mode == MainLoop.ModeType.OnActivityCreate)
					return PlatformType.Android;
				if(OperatingSystem.IsIOS())
					return PlatformType.iOS;
				if(OperatingSystem.IsWindows())
					return PlatformType.Windows;
				if(OperatingSystem.IsLinux())
					return PlatformType.Linux;
				return PlatformType.Unknown;
			}
		}

		/// <summary>
		/// The memory the process can use, in bytes.
		/// </summary>
		public static long PhysicalMemory { get { return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes; } }

		public static string DeviceName { get { return Environment.MachineName; } }

		public static string Firmware { get { return RuntimeInformation.OSDescription; } }

		public static int DensityDpi { get; set; } = 160;

		public static int ScreenPixelWidth { get { return RenderTarget.ScreenRenderTarget.Width; } }

		public static int ScreenPixelHeight { get { return RenderTarget.ScreenRenderTarget.Height; } }

		public static float ScreenInchWidth { get { return (float)ScreenPixelWidth / DensityDpi; } }

		public static float ScreenInchHeight { get { return (float)ScreenPixelHeight / DensityDpi; } }
	}
}
