/*
 * Runs a Flash stage inside the world. Setting File or RootClassName only raises shouldCreate, and
 * the next Advance (on update and on editor update) rebuilds the stage and root. Advance adds up
 * the frame time and moves the stage forward one step each time the total reaches frameTimeMS. It
 * also updates the engine timers shared by every instance once per world frame and handles
 * touches. When MultiThreadedRender is on, OnBefore3DRender collects display callbacks on a
 * background task. OnAfter3DRender waits for that task, pre-renders and replays the callbacks
 * between BeginRender and EndRender. SkipRenderFrames holds drawing back for a set number of
 * frames.
 */
using Ixtarex.Engine.UI.Flash.Display;
using Ixtarex.Engine.UI.Flash.Geom;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixtarex.Engine
{
	[KeepInHeadlessMode(false)]
	[Component("UI/SWF Component")]
	public class SWFComponent : Component, ILoadingScreenProvider
	{
		private SWFFile swfFile;
		/// <summary>
		/// Minimum time between stage steps. An Advance call takes at most one step.
		/// </summary>
		protected int frameTimeMS = 33;
		protected Stage stage;
		protected MovieClip root;
		protected TimeSpan timeAccumulator;
		protected bool shouldCreate;
		/// <summary>
		/// Static, so all instances share it. It holds the World.TotalFrames value of the last
		/// timer update, and -1 makes sure the first frame runs the update.
		/// </summary>
		private static int timersFrame = -1;

		public bool MultiTouch { get; set; } = true;

		public static int GlyphTextureSize { get; set; } = 2048;

		public static int BitmapTextureSize { get; set; } = 2048;

		public static float GlobalFontScale { get; set; } = 1f;

		/// <summary>
		/// Written by the render task and read in OnAfter3DRender only after that task has been
		/// waited on.
		/// </summary>
		private List<DisplayCallback> displayCallbackList = new List<DisplayCallback>();
		private Task renderTask;

		[FileName("GameSWF", "*.swf")]
		public string File
		{
			get
			{
				return file;
			}
			set
			{
				if (file != value)
				{
					file = value;
					// A null or empty file clears swfFile. Setting the same value again causes no
					// rebuild.
					swfFile = !String.IsNullOrEmpty(file) ? FlashEngine.Instance.GetFile(file) : null;
					shouldCreate = true;
				}
			}
		}
		private string file;

		public string RootClassName
		{
			get
			{
				return rootClassName;
			}

			set
			{
				if (rootClassName != value)
				{
					// An empty name is stored as null, so CreateRoot falls back to the file's
					// first definition.
					rootClassName = !String.IsNullOrEmpty(value) ? value : null;
					shouldCreate = true;
				}

				// Checked on every set, even when the value is unchanged, so setting it again
				// resets the skip count.
				if (rootClassName == "UserInterface.RootAction")
				{
					SkipRenderFrames = 0;
				}
			}
		}
		private string rootClassName;

		public bool MultiThreadedRender { get; set; } = true;

		public bool VisibleInAllViews { get; set; }

		public float FontScale
		{
			get { return SWFComponent.GlobalFontScale; }
			set
			{
				// Static, so the scale applies to every SWFComponent.
				SWFComponent.GlobalFontScale = value;
				FlashEngine.Instance.SetFontScale(value);
			}
		}

		/// <summary>
		/// The number of upcoming OnAfter3DRender calls that draw nothing. It only counts down on
		/// calls that get past the visibility check.
		/// </summary>
		public int SkipRenderFrames { get; set; }

		public float FontMaxScale
		{
			get { return FlashEngine.Instance.GetFontMaxScale(); }
			set { FlashEngine.Instance.SetFontMaxScale(value); }
		}

		public Vector2 GlyphTextureCacheSize
		{
			get { return FlashEngine.Instance.GetGlyphTextureCacheSize(); }
			set { FlashEngine.Instance.SetGlyphTextureCacheSize(value); }
		}

		public Vector2 BitmapTextureCacheSize
		{
			get { return FlashEngine.Instance.GetBitmapTextureCacheSize(); }
			set { FlashEngine.Instance.SetBitmapTextureCacheSize(value); }
		}

		public SWFComponent()
		{
			FlashEngine.Instance.EnsureInitialized();
			UpdateOnPause = true;
			// Unsubscribed in OnDestroy.
			World.AppFocusGained += AppFocusGainedHandler;
		}

		protected override void OnDestroy()
		{
			DestroyRoot();
			World.AppFocusGained -= AppFocusGainedHandler;
		}

		public float CameraDistance { get => swfFile.GetCameraDistance(); }

		public event EventHandler RootCreated;

		private void CreateRoot()
		{
			stage = new Stage(this);
			stage.Resize(RenderTarget.ScreenRenderTarget.Width, RenderTarget.ScreenRenderTarget.Height);
			root = null;

			if (rootClassName != null)
			{
				Type rootType = null;

				// The first assembly that defines the type is used.
				foreach (var assembly in ComponentAssemblies.Assemblies)
				{
					rootType = assembly.GetType(rootClassName);
					if (rootType != null)
					{
						break;
					}
				}

				// If the instance is not a MovieClip, root stays null and the stage has no root.
				root = SuperActivator.CreateInstance(rootType) as MovieClip;
			}
			else if (swfFile.GetDefinition(0) is MovieClipDefinition mov)
			{
				root = mov.CreateInstance() as MovieClip;
			}

			if (root != null)
			{
				root.Name = "root";
				stage.AddChild(root);
			}

			// Resetting the total means the new stage does not inherit time from the old one.
			timeAccumulator = TimeSpan.Zero;
			// Touch input is sent to the stage created most recently.
			FlashEngine.Instance.TouchManager.ActiveStage = Stage;
			RootCreated?.Invoke(this, null);
		}

		public Stage Stage { get => stage; }
		public event EventHandler RootDestroyed;

		private void DestroyRoot()
		{
			if (stage != null)
			{
				// Raised before disposal so that handlers can still reach the stage.
				RootDestroyed?.Invoke(this, null);

				// A stage may exist without a root when the file's first definition is not a
				// movie clip.
				if (root != null)
				{
					root.Stage = null;
				}
				stage.Dispose();
				stage = null;
			}
		}

		protected void Advance()
		{
			if (shouldCreate)
			{
				shouldCreate = false;
				DestroyRoot();
				CreateRoot();
			}

			// Updates run while the world is running or UpdateOnLoad is set, but never while
			// PlayingPaused. Time is still added up and drained while paused, so paused time is
			// not replayed later.
			bool shouldUpdate = (World.IsRunning || UpdateOnLoad) && World.PlayMode != PlayMode.PlayingPaused;
			var frameTime = World.DeltaTime;

			// Time.Milliseconds is the whole delta in milliseconds.
			var advanceTime = TimeSpan.FromMilliseconds(frameTime.Milliseconds);
			timeAccumulator = timeAccumulator.Add(advanceTime);

			if (stage != null)
			{
				stage.Resize(RenderTarget.ScreenRenderTarget.Width, RenderTarget.ScreenRenderTarget.Height);

				// Example with 20 ms deltas: the first call leaves 20, below 33, so nothing
				// happens. The second reaches 40, steps the stage by that call's 20 ms and leaves
				// 7. A single 100 ms delta takes one step and carries 67 forward.
				if (timeAccumulator.TotalMilliseconds >= frameTimeMS)
				{
					if (shouldUpdate)
					{
						stage.DoAdvance(ref advanceTime);
					}

					timeAccumulator = timeAccumulator.Subtract(new TimeSpan(0, 0, 0, 0, frameTimeMS));
				}
			}

			// Called on every Advance, whether or not there is a stage.
			FlashEngine.Instance.GarbageNativeObjects();

			if (shouldUpdate)
			{
				// The timers are the engine's, shared by every SWFComponent: they advance once a
				// frame.
				if (timersFrame != World.TotalFrames)
				{
					timersFrame = World.TotalFrames;
					FlashEngine.Instance.UpdateActiveTimers(frameTime);
				}
				FlashEngine.Instance.ProcessTouches(this);
			}
		}

		public override void OnUpdate()
		{
			Advance();
		}

		public override void OnEditorUpdate()
		{
			Advance();
		}

		public override void OnBefore3DRender(RenderInfo renderInfo)
		{
			if (!VisibleInAllViews && !renderInfo.MenuVisible)
			{
				return;
			}

			if (stage != null && MultiThreadedRender)
			{
				// Only one task is outstanding at a time. While renderTask is non-null, no new
				// task is started.
				if (renderTask == null)
				{
					renderTask = World.RunTask(() =>
					{
						displayCallbackList.Clear();
						if (stage != null)
						{
							var displayParams = new DisplayParams(Matrix.Identity, ColorTransform.Identity, UI.Flash.Display.BlendMode.Normal, false, displayCallbackList, DisplayMode.Normal);
							stage.Display(displayParams);
						}
					});
				}
			}
		}

		public override void OnAfter3DRender(RenderInfo renderInfo)
		{
			if (MultiThreadedRender && renderTask != null)
			{
				// The wait comes before the visibility check, so a started task has always
				// finished by the end of this method.
				renderTask.Wait();
				renderTask = null;
			}

			if (!VisibleInAllViews && !renderInfo.MenuVisible)
			{
				return;
			}

			if (stage != null)
			{
				if (SkipRenderFrames == 0)
				{
					FlashEngine.Instance.ProcessDirtyBitmapData();
					swfFile.BeginRender();
					swfFile.BeginPreRender();

					// On a false return the glyph texture caches are reset and pre-render runs a
					// second time.
					if (!stage.PreRender())
					{
						swfFile.ResetGlyphTextureCaches();
						stage.PreRender();
					}

					swfFile.EndPreRender();

					// The single-threaded path fills the callback list here, using the same
					// parameters as the task.
					if (!MultiThreadedRender)
					{
						displayCallbackList.Clear();
						var displayParams = new DisplayParams(Matrix.Identity, ColorTransform.Identity, UI.Flash.Display.BlendMode.Normal, false, displayCallbackList, DisplayMode.Normal);
						stage.Display(displayParams);
					}

					for (var i = 0; i < displayCallbackList.Count; i++)
					{
						var displayCallback = displayCallbackList[i];
						// The list is cleared from the callback's parameters before DisplayRender,
						// so the callback no longer refers to the list being iterated.
						displayCallback.displayParams.displayCallbackList = null;
						displayCallback.displayObject.DisplayRender(displayCallback.displayParams);
					}

					swfFile.EndRender();
				}
			}

			if (SkipRenderFrames > 0)
			{
				SkipRenderFrames--;
			}
		}

		private void AppFocusGainedHandler()
		{
			// Clears touch state whenever the application regains focus.
			FlashEngine.Instance.TouchManager.Reset();
		}
	}
}
