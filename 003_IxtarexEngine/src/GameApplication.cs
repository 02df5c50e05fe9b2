using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ixtarex.Collections;
using Ixtarex.OnlinePlatform;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	/// <summary>
	/// The running program: its arguments, data folder, worlds, settings and game definition, the
	/// application thread and its context, and who the game and the device are. MainLoop makes the
	/// one instance; the render and device members are the host's (GameApplication.Host.cs).
	/// </summary>
	public partial class GameApplication
	{
		/// <summary>
		/// The command line: the engine's base folder first, then Key=Value words (a bare Key sets
		/// a flag), keys matched without regard to case.
		/// </summary>
		public class Arguments
		{
			public string BaseFolder;
			public bool Headless;
			public string Level;
			public string DataCenter;
			public string DeviceId;
			public string Credential;
			public string Password;
			public string SuperCredential;
			public string SuperPassword;
			public string Slot;
			public string Revision;
			public string ServerType;
			public bool PerformIapCheck;
			public bool AllowP2P;
			public string EnvironmentSwitcherUrl;
			public ClientComponent.ClientMode ClientMode;
			public string RemoteIp;
			public int? Port;
			public string UnixDomainSocketPath;
			public bool Tunneling;
			public bool Server;

			public static Arguments Parse(string[] args)
			{
				var result = new Arguments { BaseFolder = args.Length > 0 ? args[0] : "." };
				System.Reflection.FieldInfo cut = null;
				foreach(var arg in args.Skip(1).Where(a => a.Length != 0))
				{
					var equals = arg.IndexOf('=');
					var key = (equals < 0 ? arg : arg.Substring(0, equals)).TrimStart('-');
					var value = equals < 0 ? null : arg.Substring(equals + 1);
					var field = typeof(Arguments).GetFields().FirstOrDefault(f => string.Equals(f.Name, key, StringComparison.OrdinalIgnoreCase));
					// The launcher splits its extra on ':', so a value that holds one (a URL, a
					// credential) arrives cut: a word that names no argument, after a Key=Value
					// word, is the rest of that value.
					if(field == null && cut != null)
					{
						cut.SetValue(result, cut.GetValue(result) + ":" + arg);
						continue;
					}
					if(field == null)
						throw new ArgumentException(string.Format("Unknown argument '{0}'.", arg));
					cut = value != null && field.FieldType == typeof(string) ? field : null;
					var type = Nullable.GetUnderlyingType(field.FieldType) ?? field.FieldType;
					if(type == typeof(bool))
						field.SetValue(result, value == null || bool.Parse(value));
					else if(type.IsEnum)
						field.SetValue(result, Enum.Parse(type, value, true));
					else if(type == typeof(int))
						field.SetValue(result, int.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
					else
						field.SetValue(result, value);
				}
				return result;
			}
		}

		/// <summary>
		/// A data file changed on disk.
		/// </summary>
		public class DataChangedEventArgs : EventArgs
		{
			public DataChangedEventArgs(string filePath)
			{
				FilePath = filePath;
			}

			public string FilePath { get; private set; }
		}

		public static GameApplication Instance { get; private set; }

		/// <summary>
		/// The threads that levels and templates load on; made by MainLoop with ThreadPoolSize threads.
		/// </summary>
		public static Util.ThreadPool LoadingThreadPool { get; internal set; }

		public static int ThreadPoolSize { get; set; } = Math.Max(1, Environment.ProcessorCount - 1);

		/// <summary>
		/// The in-game promotion version that the menus and credits report.
		/// </summary>
		public static string IgpVersion { get; set; }

		/// <summary>
		/// A path under the data folder, as an absolute path; an absolute path or null is given back as it is.
		/// </summary>
		public static string GetAbsolutePath(string path)
		{
			if(path == null || Path.IsPathRooted(path))
				return path;
			return Path.GetFullPath(Path.Combine(Instance.DataPath, path));
		}

		/// <summary>
		/// A path under the data folder, relative to it; any other path is given back as it is.
		/// </summary>
		public static string GetRelativeToDataPath(string path)
		{
			if(path == null)
				return null;
			var relative = Path.GetRelativePath(Instance.DataPath, Path.GetFullPath(path));
			return relative.StartsWith("..") || Path.IsPathRooted(relative) ? path : relative;
		}

		FileSystemWatcher dataWatcher;

		/// <summary>
		/// Made on the application thread, whose context it keeps. The data folder is the base
		/// folder's "Data"; the editor watches it for changes.
		/// </summary>
		internal GameApplication(Arguments args)
		{
			Args = args;
			DataPath = Path.GetFullPath(Path.Combine(args.BaseFolder, "Data"));
			GameApplicationThread = Thread.CurrentThread;
			Context = new GameSynchronizationContext();
			Worlds = new ObservableHashSet<World>(this);
			Instance = this;
			if(MainLoop.IsEditor && Directory.Exists(DataPath))
			{
				dataWatcher = new FileSystemWatcher(DataPath) { IncludeSubdirectories = true };
				FileSystemEventHandler changed = (s, e) => Context.Post(_ => DataChanged?.Invoke(this, new DataChangedEventArgs(e.FullPath)), null);
				dataWatcher.Changed += changed;
				dataWatcher.Created += changed;
				dataWatcher.EnableRaisingEvents = true;
			}
		}

		public Arguments Args { get; private set; }

		public string DataPath { get; private set; }

		public Thread GameApplicationThread { get; private set; }

		/// <summary>
		/// Work posted here runs on the application thread, once a tick.
		/// </summary>
		public GameSynchronizationContext Context { get; private set; }

		/// <summary>
		/// The world being updated or rendered now, the main one otherwise.
		/// </summary>
		public World World { get; set; }

		public ObservableHashSet<World> Worlds { get; private set; }

		public event ItemEventHandler<World> WorldRemoved
		{
			add { Worlds.ItemRemoved += value; }
			remove { Worlds.ItemRemoved -= value; }
		}

		/// <summary>
		/// The settings object (PathsSettingsComponent, GameSettingsComponent and the other settings).
		/// </summary>
		public GameObject Settings { get; internal set; }

		/// <summary>
		/// The game definition object (GameDefinitionComponent, LevelsComponent).
		/// </summary>
		public GameObject GameDefinition { get; internal set; }

		/// <summary>
		/// The real time the last tick took.
		/// </summary>
		public Time ApplicationDeltaTime { get; internal set; }

		public bool SupportsDataChanged { get { return dataWatcher != null; } }

		public event EventHandler<DataChangedEventArgs> DataChanged;

		public event Action AppResumed;
		public event Action AppMinimized;
		public event Action AppFocusGained;
		public event Action AppFocusLost;

		/// <summary>
		/// The host tells of its activity's life here.
		/// </summary>
		public void OnAppResumed() => AppResumed?.Invoke();
		public void OnAppMinimized() => AppMinimized?.Invoke();
		public void OnAppFocusGained() => AppFocusGained?.Invoke();
		public void OnAppFocusLost() => AppFocusLost?.Invoke();

		#region Game identity, from the game definition
		GameDefinitionComponent Definition { get { return GameDefinition?.GetComponent<GameDefinitionComponent>(); } }

		public string ClientId { get { return Definition?.ClientID; } }
		public string Version { get { return Definition?.Version; } }
		public string Revision { get { return Definition?.Revision; } }
		public string BundleId { get { return Definition?.BundleId; } }
		public string GameCode { get { return Definition?.GameCode; } }
		public string Game { get { return Definition?.GameCode; } }
		public string GameName { get { return Definition?.GameName; } }
		public string GameProfileSelector { get { return Definition?.GameProfileSelector; } }
		public string DlcSlot { get { return Definition?.DlcSlot; } }
		public string GGI { get { return Definition?.ClientID_GGI; } }
		public string Pid { get { return Definition?.ClientID_PID; } }

		readonly System.Collections.Generic.HashSet<string> dlcFeatures = new System.Collections.Generic.HashSet<string>();

		/// <summary>
		/// DLC features the game turns on by default, for example "lowres" on small devices.
		/// </summary>
		public void AddDefaultDLCFeatures(string feature)
		{
			lock(dlcFeatures)
				dlcFeatures.Add(feature);
		}

		public bool HasActiveDLCFeature(string feature)
		{
			lock(dlcFeatures)
				return dlcFeatures.Contains(feature);
		}
		#endregion

		#region Online identity
		public string ServerClientId { get; set; }
		public string DataCenter { get { return World?.OnlinePlatform?.Datacenter ?? Args.DataCenter; } }
		public string Silo { get; set; }
		/// <summary>
		/// The server's clock as the world's client connection knows it, else this machine's.
		/// </summary>
		public DateTime ServerTime { get { return (World?.Client != null ? World.GetServerTime() : null) ?? DateTime.UtcNow; } }
		public string Alias { get; set; }
		public string Anonymous { get; set; }
		public int Age { get; set; }
		public string Gender { get; set; }
		public string DeviceToken { get; set; }

		/// <summary>
		/// The account credentials that TrackingHitsComponent keeps from the signed-in user.
		/// </summary>
		public Credential Facebook { get; set; }
		public Credential GameCenter { get; set; }
		public Credential GLLive { get; set; }
		public Credential GameApi { get; set; }
		public Credential GameCircle { get; set; }
		public Credential Msn { get; set; }

		/// <summary>
		/// The keys of the third-party help desk, from the game's settings.
		/// </summary>
		public string HelpshiftApiKey { get; set; }
		public string HelpshiftDomainName { get; set; }
		public string HelpshiftAppId { get; set; }
		#endregion
	}
}
