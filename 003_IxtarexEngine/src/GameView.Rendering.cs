/*
 * Wraps a native engine view behind a managed class. Most members forward to a cdecl export of the
 * nativeengine library, passing the handle kept in the private self field. Render first stores a
 * RenderInfo on the global world, built from the camera, the draw flags and the rounded view size,
 * and then has the native side draw using the camera's own handle. ScreenToWorld and WorldToScreen
 * go through Camera with the current Size. The handle is set once at construction through
 * InitSelf.
 */
namespace Ixtarex.Engine
{
	using System.Runtime.InteropServices;
	using System;
	using Ixtarex.Templates;

	public partial class GameView
	{
		public GameApplication.RenderStatsType RenderStats
		{
			get
			{
				GameView self = this;
				return GameView_GetRenderStats( ( (INativeReference)self ).Self );
			}
		}

		public System.IntPtr ViewId
		{
			get
			{
				GameView self = this;
				return GameView_GetViewId( ( (INativeReference)self ).Self );
			}
		}

		public bool PostProcessEnabled
		{
			get
			{
				GameView self = this;
				return GameView_GetPostProcessEnabled( ( (INativeReference)self ).Self );
			}
			set
			{
				GameView self = this;
				GameView_SetPostProcessEnabled( ( (INativeReference)self ).Self, value );
			}
		}

		public bool IsMainView
		{
			get
			{
				GameView self = this;
				return GameView_GetIsMainView( ( ( INativeReference )self ).Self );
			}
			set
			{
				GameView self = this;
				GameView_SetIsMainView( ( ( INativeReference )self ).Self, value );
			}
		}

		public bool IsEditorView
		{
			get
			{
				GameView self = this;
				return GameView_GetIsEditorView( ( ( INativeReference )self ).Self );
			}
			set
			{
				GameView self = this;
				GameView_SetIsEditorView( ( ( INativeReference )self ).Self, value );
			}
		}

		public Vector2 Size
		{
			get
			{
				GameView self = this;
				// CloseHandle zeroes self after destroying the native view, so a zero handle here
				// means the view was disposed and the call must not reach native code.
				if( self.self == IntPtr.Zero )
                	throw new ObjectDisposedException( "GameView", "Failed to call GameView_GetSize. GameView is disposed." );
				Vector2 ret = default(Vector2);
				unsafe
				{
				// The native call writes the size into the address of the local ret. The address
				// stays valid because ret is a stack local that cannot move during the call.
				global::System.IntPtr __ret = new IntPtr( &ret );
				GameView_GetSize( self.self, __ret );
				}
				return ret;
			}
		}

		/// <summary>
		/// Kept only on the managed side; its native handle is passed to the engine at Render time.
		/// </summary>
		public CameraComponent Camera { get; set; }

		public GameView( IntPtr hwnd, bool mainView, bool editorView )
		{
			ConstructNative( hwnd, mainView, editorView );
		}

		/// <summary>
		/// Called from the constructor, so the native view exists before any property is read. U1
		/// marshals each bool as one byte.
		/// </summary>
		protected virtual void ConstructNative( System.IntPtr hwnd, [MarshalAs(UnmanagedType.U1)] bool main, [MarshalAs(UnmanagedType.U1)] bool editorView )
		{
			InitSelf( GameView_Construct(hwnd, main, editorView) );
			
		}

		public void Render( bool drawDebug = true, bool drawEditorOnly = true )
		{
			// With no application or world there is nothing to describe the frame to, so Render
			// returns without drawing.
			if( GameApplication.Instance == null || GameApplication.Instance.World == null )
				return;
			// Assigned before the native render so the world sees this view's settings for the
			// frame. Width and Height are rounded from Size, for example 1279.6 by 719.4 gives
			// 1280 by 719. MenuVisible is always false from this path.
			GameApplication.Instance.World.RenderInfo = new RenderInfo
			{
				Camera = Camera,
				DebugVisible = drawDebug,
				EditorVisible = drawEditorOnly,
				MenuVisible = false,
				IsEditorView = IsEditorView,
				Width = (int)GameMath.Round( Size.X ),
				Height = (int)GameMath.Round( Size.Y ),
				PostProcessVisible = PostProcessEnabled
			};
			// A missing camera is sent as IntPtr.Zero rather than failing on the cast.
			Render_private( Camera != null ? ( (INativeReference)Camera ).Self : IntPtr.Zero, drawDebug, drawEditorOnly );
		}

		protected void Render_private( global::System.IntPtr camera, [MarshalAs(UnmanagedType.U1)] bool drawDebug, [MarshalAs(UnmanagedType.U1)] bool drawEditorOnly )
		{
			GameView self = this;
			if( self.self == IntPtr.Zero )
				throw new ObjectDisposedException( "GameView", "Failed to call GameView_Render_private. GameView is disposed." );
			GameView_Render_private( self.self, camera, drawDebug, drawEditorOnly );
		}

		public Line3 ScreenToWorld( Vector2 screenPosition )
		{
			// Without a camera this returns a default Line3, and WorldToScreen likewise returns a
			// default Vector2.
			return Camera != null? Camera.ScreenToWorld( screenPosition, this.Size ) : new Line3();
		}

		public Vector2 WorldToScreen( Vector3 worldPosition )
		{
			return Camera != null? Camera.WorldToScreen( worldPosition, this.Size ) : new Vector2();
		}

		public string CaptureScreen()
		{
			CaptureScreen_private();
			// The returned name is the fixed literal, whatever the native capture did with its
			// output.
			return "screencapture.png";
		}

		protected void CaptureScreen_private()
		{
			GameView self = this;
		    if( self.self == IntPtr.Zero )
		        throw new ObjectDisposedException( "GameView", "Failed to call GameView_CaptureScreen_private. GameView is disposed." );
		    GameView_CaptureScreen_private( self.self );
		}

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameView_Destruct( global::System.IntPtr self );

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern global::System.IntPtr GameView_Construct( global::System.IntPtr hwnd, [MarshalAs(UnmanagedType.U1)] bool main, [MarshalAs(UnmanagedType.U1)] bool editorView );

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameView_Render_private( global::System.IntPtr self, global::System.IntPtr camera, [MarshalAs(UnmanagedType.U1)] bool drawDebug, [MarshalAs(UnmanagedType.U1)] bool drawEditorOnly );

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameView_GetSize( global::System.IntPtr self, global::System.IntPtr ret );

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern GameApplication.RenderStatsType GameView_GetRenderStats( global::System.IntPtr self );

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameView_CaptureScreen_private( global::System.IntPtr self );

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool GameView_GetPostProcessEnabled( global::System.IntPtr self );

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameView_SetPostProcessEnabled( global::System.IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value );

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern global::System.IntPtr GameView_GetViewId( global::System.IntPtr self );

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool GameView_GetIsMainView( global::System.IntPtr self );

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameView_SetIsMainView( global::System.IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value );

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool GameView_GetIsEditorView( global::System.IntPtr self );

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GameView_SetIsEditorView( global::System.IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value );

		/// <summary>
		/// Native view handle returned by GameView_Construct. It is zero once CloseHandle has
		/// released it.
		/// </summary>
		[TemplateIgnore(true)]
		private IntPtr self;
		[TemplateIgnore(true)]
		IntPtr INativeReference.Self { get { return self; } }

		/// <summary>
		/// Set by Dispose(bool) so the Disposing event and CloseHandle run at most once.
		/// </summary>
		bool disposed;
	}
}
