using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Starts the engine and runs its frames on the application thread until Stop.
	/// </summary>
	public static class MainLoop
	{
		/// <summary>
		/// What the host is doing when it starts the engine.
		/// </summary>
		public enum ModeType
		{
			OnActivityCreate,
		}

		/// <summary>
		/// The program's file; the engine's base folder is two levels above it.
		/// </summary>
		public static string Executable { get { return Assembly.GetEntryAssembly()?.Location ?? Environment.ProcessPath; } }

		public static bool IsEditor { get; private set; }

		/// <summary>
		/// How the host started the engine; none before Start.
		/// </summary>
		public static ModeType? Mode { get; private set; }

		static volatile bool stopping;
		static World settingsWorld;

		// The engine's bakes hash vectors and colours (mesh bounds, grid steps, parameters).
		static MainLoop()
		{
			Util.HashSum.RegisterGenerator(typeof(Vector3), x => Util.HashSum.FromObjects(((Vector3)x).X, ((Vector3)x).Y, ((Vector3)x).Z));
			Util.HashSum.RegisterGenerator(typeof(Color), x => Util.HashSum.FromObjects(((Color)x).R, ((Color)x).G, ((Color)x).B, ((Color)x).A));
		}

		/// <summary>
		/// Starts the application thread and returns; the host's thread stays free. args[0] is
		/// the engine's base folder, the rest the command line (GameApplication.Arguments).
		/// </summary>
		public static void Start(ModeType mode, string[] args, bool isEditor)
		{
			IsEditor = isEditor;
			Mode = mode;
			stopping = false;
			new Thread(() => Run(args)) { Name = "GameApplication" }.Start();
		}

		/// <summary>
		/// Ends the frames after the current one; the application thread then disposes the
		/// worlds and ends the loading threads, which would keep the process alive. A stop that
		/// comes while the engine is still starting ends it the same way.
		/// </summary>
		public static void Stop()
		{
			stopping = true;
		}

		static void Run(string[] args)
		{
			GameLog.AddLoggers();
			var app = new GameApplication(GameApplication.Arguments.Parse(args));
			if(app.Args.Headless)
				GameLog.AddServerLoggers();
			// Templates, levels and data files are named relative to the data folder.
			Directory.SetCurrentDirectory(app.DataPath);

			TemplateManager.Default.ErrorHandler = new Templates.ErrorHandler(false);
			TemplateManager.Default.Converters.AddRange(new ITemplateConverter[]
			{
				new Templates.CinematicConverter(),
				new Templates.Vector2Converter(),
				new Templates.Vector3Converter(),
				new Templates.ColorConverter(),
				new Templates.Color32Converter(),
				new Templates.AngleConverter(),
				new Templates.TimeConverter(),
				new Templates.GameObjectConverter(),
				new Templates.ComponentConverter(),
			});
			TemplateManager.Default.Importers[".dae"] = ColladaDatabase.ImportTemplate;

			// The settings and the game definition are objects too, so they live in a world of
			// their own that is made before the game's worlds, which read them as they are made.
			settingsWorld = new World(createSceneComponents: false);
			app.Settings = settingsWorld.Root.AddGameObjectFromFile("Settings.tx", "Settings");
			app.GameDefinition = settingsWorld.Root.AddGameObjectFromFile("GameDefinition.tx", "Game Definition");

			GameApplication.LoadingThreadPool = new Util.ThreadPool(GameApplication.ThreadPoolSize);

			// With the server switch the main world is the server's, which the local server's
			// clients join (ServerManager.AddClientAsync takes the first world); without it the
			// program is the game's client.
			var world = new World(headless: app.Args.Headless, server: app.Args.Server);
			app.Worlds.Add(world);
			app.World = world;
			if(app.Args.Server)
			{
				ServerManager.StartServer();
				Log.Info(string.Format("Server listening on port {0}", ServerManager.Port), "MainLoop");
			}
			Log.Info(string.Format("World made: {0}", string.Join(", ", world.Root.AllChildren.SelectMany(o => o.Components).Select(c => c.Name))), "MainLoop");
			// Each object the level made: its path, its components and whether it started.
			world.LoadedScene += (s, e) => Log.Info(string.Format("Level {0} loaded: {1}", world.CurrentLevelPath,
				string.Join(", ", world.Root.Children.Where(o => !o.KeepOnLoad).SelectMany(o => o.AllChildren)
					.Select(o => o.Path + string.Concat(o.Components.Select(c => " +" + c.Name)) + (o.GetStatus(GameObject.StatusFlags.Started) ? " (started)" : "")))), "MainLoop");
			// A server's connections as they open, a client's to its server as it ends.
			if(world.Server != null)
				world.Server.ConnectionOpened += (s, c) => Log.Info(string.Format("Connection opened for {0} ({1})", c.FedId, c.Credential), "MainLoop");
			world.LoadedScene += (s, e) =>
			{
				if(world.Client == null || !world.Client.Enabled)
					return;
				world.Client.Connected += (c, a) => Log.Info(string.Format("Connected to {0} as {1}", world.Client.CurrentClientLink.Connection.RemoteEndPoint, world.Authentication.FedId), "MainLoop");
				world.Client.ConnectionFailed += (c, x) => Log.Error("Connection failed", "MainLoop", null, x);
			};
			// The named level, else the game definition's first; with neither the world keeps
			// only its scene components. A level that can't be found leaves the program running.
			var levels = app.GameDefinition.GetComponent<LevelsComponent>().Levels;
			try
			{
				if(!string.IsNullOrEmpty(app.Args.Level))
					world.LoadLevel(LevelArguments.FromFile(app.Args.Level));
				else if(levels != null && levels.Count > 0)
					world.LoadLevel(LevelArguments.FromIndex(0));
			}
			catch(FileNotFoundException e)
			{
				Log.Error("Level not found: " + e.Message, "MainLoop", null, e);
			}

			var definition = app.GameDefinition.GetComponent<GameDefinitionComponent>();
			var clock = Stopwatch.StartNew();
			var frame = 0L;
			while(!stopping)
			{
				var elapsed = clock.Elapsed;
				clock.Restart();
				app.ApplicationDeltaTime = Time.FromSeconds((float)elapsed.TotalSeconds);

				app.Context.ExecuteItems();
				app.PackManager.Update();
				foreach(var w in app.Worlds.ToList())
				{
					app.World = w;
					w.Update(elapsed.TotalSeconds);
				}
				app.World = world;

				if(frame++ % (app.SkipRenderFrames + 1) == 0)
				{
					app.BeginScene();
					foreach(var w in app.Worlds.Where(w => !w.Headless).ToList())
						w.Render(RenderTarget.ScreenRenderTarget, w.MainCamera, GameApplication.RenderFilter.Scene3D | GameApplication.RenderFilter.PostProcess);
					app.EndScene();
				}

				var limit = world.PlayMode == PlayMode.Loading ? definition.LoadingFramerateLimit
					: app.Args.Headless ? definition.HeadlessFramerateLimit
					: IsEditor ? definition.EditorFramerateLimit
					: definition.FramerateLimit;
				var rest = limit > 0 ? TimeSpan.FromSeconds(1 / limit) - clock.Elapsed : TimeSpan.Zero;
				if(rest > TimeSpan.Zero)
					Thread.Sleep(rest);
				if(frame % 100 == 0)
					Log.Info(string.Format("{0} frames, {1}", frame, world.PlayMode), "MainLoop");
			}

			if(app.Args.Server)
				ServerManager.StopServer();
			foreach(var w in app.Worlds.ToList())
			{
				app.Worlds.Remove(w);
				w.Dispose();
			}
			settingsWorld.Dispose();
			GameApplication.LoadingThreadPool.Dispose();
			GameLog.RemoveLoggers();
		}
	}
}
