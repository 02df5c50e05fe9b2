// Stand-in for the renderer's render targets: the screen, at the size the native stand-in keeps
// for it (1280 by 720 until the host reports its surface at another size), and the stencil switch.
// It draws nothing.
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	public partial class RenderTarget
	{
		static readonly RenderTarget screen = new RenderTarget(1280, 720);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void Screen_GetSize(out int width, out int height);

		public static RenderTarget ScreenRenderTarget
		{
			get
			{
				int width, height;
				Screen_GetSize(out width, out height);
				screen.Width = width;
				screen.Height = height;
				return screen;
			}
		}

		public static bool StencilEnabled { get; set; }

		public RenderTarget(int width, int height)
		{
			Width = width;
			Height = height;
		}

		public int Width { get; private set; }

		public int Height { get; private set; }
	}
}
