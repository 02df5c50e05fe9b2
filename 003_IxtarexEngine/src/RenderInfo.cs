using System;

namespace Ixtarex.Engine
{
	/// <summary>
	/// What the view being rendered shows, handed to the components' render events.
	/// </summary>
	public partial struct RenderInfo
	{
		public CameraComponent Camera;
		public bool DebugVisible;
		public bool EditorVisible;
		public bool MenuVisible;
		public bool IsEditorView;
		public int Width;
		public int Height;
		public bool PostProcessVisible;
		public IntPtr ViewId;
	}
}
