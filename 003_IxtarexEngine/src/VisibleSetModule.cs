/*
 * Component that keeps the world's VisibilityManager loaded with a .pvs visibility database. The
 * path is FileName or, when that is empty, the level path with ".level" replaced by ".pvs".
 * Setting FileName reloads and raises FileNameChanged. After OnCreate, a DataChanged event for the
 * resolved path triggers a reload: the database is loaded and scene roots are bound if the file
 * exists, and it is unloaded otherwise. The class also holds bake settings and derives a cache
 * file name.
 */
using Ixtarex.Aspects;
using Ixtarex.Util;
using System;
using System.IO;
namespace Ixtarex.Engine
{
	[KeepInHeadlessMode(false)]
	[Component("Visibility/Module", false)]
	public class VisibleSetModule : Component, IBakeable
	{
		private bool useBaseFileName;
		private bool created;
		private string fileName;
		public VisibleSetModule()
		{
			this.GeometryEnabled = true;
			this.CharactersEnabled = true;
			this.DynamicsEnabled = true;
			this.CharacterHeight = 1.85f;
			this.CharacterRadius = 0.3f;
			this.CharacterCellSize = 4f;
			this.DynamicCellSize = 8f;
			this.DynamicCellHeight = 8f;
		}

		[FileName("Pvs Module", "*.pvs", MustExist = false)]
		public string FileName
		{
			get
			{
				return this.fileName;
			}
			set
			{
				if (this.fileName != value)
				{
					this.fileName = value;
					this.Reload();
					this.FileNameChanged?.Invoke();
				}
			}
		}

		public string ResolvedFileName
		{
			get
			{
				if (string.IsNullOrEmpty(this.FileName))
					return this.World.CurrentLevelPath.Replace(".level", ".pvs");
				return this.FileName;
			}
		}

		/// <summary>
		/// Detaches first so a handler that reloads cannot subscribe twice; while created, the finally
		/// re-attaches on every path, including the early return and exceptions.
		/// </summary>
		private void Reload()
		{
			GameApplication.Instance.DataChanged -= this.GameApplication_DataChanged;
			try
			{
				// Before OnCreate, a FileName change only stores the value and reloads nothing.
				if (this.created && this.World.VisibilityManager != null)
				{
					string path = this.ResolvedFileName;
					if (!string.IsNullOrEmpty(path) && GlfStream.Exists(path))
					{
						this.World.VisibilityManager.LoadDatabase(path);
						this.World.VisibilityManager.BindSceneColladaRoots();
						return;
					}
					this.World.VisibilityManager.UnloadDatabase();
				}
			}
			finally
			{
				if (this.created)
					GameApplication.Instance.DataChanged += this.GameApplication_DataChanged;
			}
		}

		private void GameApplication_DataChanged(object sender, GameApplication.DataChangedEventArgs e)
		{
			string path = this.ResolvedFileName;
			// Compares lower-cased paths, so "A.PVS" matches "a.pvs". An empty resolved path never
			// triggers a reload.
			if (!string.IsNullOrEmpty(path) && e.FilePath.ToLower() == path.ToLower())
				this.Reload();
		}

		protected override void OnCreate()
		{
			GameApplication.Instance.DataChanged += this.GameApplication_DataChanged;
			// created must be set before Reload: otherwise Reload would skip loading and its
			// finally would not re-attach the handler that Reload has just removed.
			this.created = true;
			this.Reload();
		}

		protected override void OnDestroy()
		{
			// Clearing created first means any later Reload leaves the handler detached.
			this.created = false;
			GameApplication.Instance.DataChanged -= this.GameApplication_DataChanged;
		}

		public string ContributionFileName
		{
			get
			{
				// For "Levels/a.pvs" this gives "Levels/a.pvs.cache". With an empty resolved path
				// it gives ".pvs.cache".
				return this.BaseFileName + ".pvs.cache";
			}
		}

		public string BaseFileName
		{
			get
			{
				string path = this.ResolvedFileName;
				// Drops only the extension and keeps the directory: "Levels/a.pvs" gives
				// "Levels/a".
				if (!string.IsNullOrEmpty(path))
					return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileNameWithoutExtension(path));
				return path;
			}
		}

		public bool GeometryEnabled { get; set; }

		public bool CharactersEnabled { get; set; }

		public bool DynamicsEnabled { get; set; }

		public float CharacterHeight { get; set; }

		public float CharacterRadius { get; set; }

		public float CharacterCellSize { get; set; }

		public float DynamicCellSize { get; set; }

		public float DynamicCellHeight { get; set; }

		void IBakeable.Bake()
		{
		}

		public bool UseBaseFileName
		{
			get
			{
				return this.useBaseFileName;
			}
			set
			{
				if (this.useBaseFileName != value)
					this.useBaseFileName = value;
			}
		}

		bool IBakeable.IsDirty
		{
			get
			{
				return false;
			}
		}

		public event Action FileNameChanged;
	}
}
