// Stand-in for the host side of GameApplication: the renderer and the device. The renderer draws
// nothing: a render calls the world back as the native renderer does (begin, before 3D, after 3D,
// end), counts its draw calls and frames, and keeps the renderer's switches. Device values come
// from PlatformInfo and this process; the ones only a phone knows are plain values.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	/// <summary>
	/// The platform a game build runs on, as the online services name it.
	/// </summary>
	public enum PlatformId
	{
		Unknown,
		Windows,
		Windows8,
		WindowsPhone8,
		Linux,
		Android,
		iOS,
	}

	public partial class GameApplication
	{
		[Flags]
		public enum RenderFilter
		{
			Scene3D = 1,
			PostProcess = 2,
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct RenderStatsType
		{
			public int DrawCalls;
			public int Triangles;
			public int FPS;
		}

		readonly HashSet<int> glueStates = new HashSet<int>();
		readonly Stopwatch frameClock = new Stopwatch();
		int frameDrawCalls;
		RenderStatsType renderStats;

		public PackManager PackManager { get; } = new PackManager();

		/// <summary>
		/// Work the renderer runs on the application thread when it is given time, as textures
		/// made on a loading thread.
		/// </summary>
		public ConcurrentQueue<Action> GlitchTasks { get; } = new ConcurrentQueue<Action>();

		/// <summary>
		/// The renderer's states the application holds (1 while a level loads).
		/// </summary>
		public void AddGlueState(int state)
		{
			lock(glueStates)
				glueStates.Add(state);
		}

		public void RemoveGlueState(int state)
		{
			lock(glueStates)
				glueStates.Remove(state);
		}

		public int RenderFilterMask { get; set; } = (int)(RenderFilter.Scene3D | RenderFilter.PostProcess);

		/// <summary>
		/// Frames the main loop leaves unrendered, as after a level load.
		/// </summary>
		public int SkipRenderFrames { get; set; }

		public int AnimationStreamingCacheSizeKb { get; set; }

		/// <summary>
		/// Nothing is drawn, so the screen's scale has nothing to change.
		/// </summary>
		public void SetScreenScale(float scale)
		{
		}

		/// <summary>
		/// The renderer runs no threads of its own.
		/// </summary>
		public void SetMinNumGlitchCPUThreads(int count)
		{
		}

		/// <summary>
		/// This renderer keeps its textures (the native stand-in holds their pixels), so it is not
		/// the null driver.
		/// </summary>
		public bool IsNullDriver()
		{
			return false;
		}

		public RenderStatsType RenderStats { get { return renderStats; } }

		public void BeginScene()
		{
			frameDrawCalls = 0;
			frameClock.Restart();
		}

		/// <summary>
		/// Draws are done when they are made, so flushing only closes the draw calls made so far
		/// into the frame's count.
		/// </summary>
		public void FlushRender()
		{
			renderStats.DrawCalls = frameDrawCalls;
		}

		public void EndScene()
		{
			FlushRender();
			var seconds = frameClock.Elapsed.TotalSeconds;
			renderStats.FPS = seconds > 0 ? (int)Math.Min(int.MaxValue, 1 / seconds) : 0;
		}

		PostProcessManager postProcessManager;

		/// <summary>
		/// The native renderer's pass over the render layers of the camera's world (gameview.c).
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void GameView_Render_private(IntPtr self, IntPtr camera, [MarshalAs(UnmanagedType.U1)] bool drawDebug, [MarshalAs(UnmanagedType.U1)] bool drawEditorOnly);

		/// <summary>
		/// Renders the current world as the camera sees it into the target: the world gets the
		/// native renderer's calls for one view (the screen is view 0), the 3D ones when the filter
		/// and RenderFilterMask let the scene through, its render layers between them, and the
		/// post-process chain around the layers when the filter and the mask let it through.
		/// </summary>
		public void Render(RenderTarget target, CameraComponent camera, RenderFilter filter, GameObject root)
		{
			var world = World;
			if(world == null)
				return;
			var viewId = target == null || target == RenderTarget.ScreenRenderTarget ? IntPtr.Zero : (IntPtr)RuntimeHelpers.GetHashCode(target);
			var scene = ((int)filter & RenderFilterMask & (int)RenderFilter.Scene3D) != 0;
			var postProcess = scene && ((int)filter & RenderFilterMask & (int)RenderFilter.PostProcess) != 0;
			world.OnBeginRender(viewId);
			if(scene)
			{
				world.OnBefore3DRender(viewId);
				if(postProcess)
					(postProcessManager ?? (postProcessManager = new PostProcessManager())).BeginPostProcess();
				if(camera != null)
					GameView_Render_private(IntPtr.Zero, ((INativeReference)camera).Self, false, false);
				if(postProcess)
					postProcessManager.EndPostProcess();
				world.OnAfter3DRender(viewId);
			}
			world.OnEndRender();
			frameDrawCalls++;
		}

		/// <summary>
		/// The renderer holds no graphics resources, so there are none to let go.
		/// </summary>
		public void RemoveUnusedGlitchResources()
		{
		}

		/// <summary>
		/// Renderer work runs on the application thread only.
		/// </summary>
		public bool CanConsumeGlitchTasks()
		{
			return Context.IsOnExecutingThread;
		}

		/// <summary>
		/// Runs queued renderer work for up to the given seconds (at least one task).
		/// </summary>
		public void ConsumeGlitchTasks(double seconds)
		{
			var clock = Stopwatch.StartNew();
			do
			{
				if(!GlitchTasks.TryDequeue(out var task))
					return;
				task();
			}
			while(clock.Elapsed.TotalSeconds < seconds);
		}

		#region Device
		public PlatformId PlatformId
		{
			get
			{
				switch(PlatformInfo.CurrentPlatform)
				{
					case PlatformInfo.PlatformType.Android: return PlatformId.Android;
					case PlatformInfo.PlatformType.iOS: return PlatformId.iOS;
					case PlatformInfo.PlatformType.Windows: return PlatformId.Windows;
					case PlatformInfo.PlatformType.Linux: return PlatformId.Linux;
					default: return PlatformId.Unknown;
				}
			}
		}

		public string Device { get { return PlatformInfo.DeviceName; } }
		public string Firmware { get { return PlatformInfo.Firmware; } }
		public string LanguageCode { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
		public int LanguageIndex { get; set; }
		public string Country { get; set; } = RegionInfo.CurrentRegion.TwoLetterISORegionName;

		/// <summary>
		/// The first network interface's hardware address.
		/// </summary>
		public string MacAddress
		{
			get
			{
				foreach(var nic in NetworkInterface.GetAllNetworkInterfaces())
				{
					var address = nic.GetPhysicalAddress().ToString();
					if(address.Length != 0)
						return address;
				}
				return "";
			}
		}

		/// <summary>
		/// The phone's advertising and vendor ids, its jailbreak flag and the launch counts that
		/// the phone host keeps.
		/// </summary>
		public string Idfa { get; set; }
		public bool IdfaOptout { get; set; }
		public string Idfv { get; set; }
		public bool JailBroken { get; set; }
		public DateTime InstallDate { get; set; } = DateTime.UtcNow;
		public int OfflineLaunches { get; set; }

		/// <summary>
		/// The data store's description for the credits: where it reads from.
		/// </summary>
		public string TalrolinInfo { get { return "Data = " + DataPath; } }
		#endregion
	}
}
