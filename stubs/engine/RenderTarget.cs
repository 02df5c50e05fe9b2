// Stand-in for the renderer's render targets: the screen, 1280 by 720, and the stencil switch.
// It draws nothing.
namespace Ixtarex.Engine
{
	public partial class RenderTarget
	{
		public static RenderTarget ScreenRenderTarget { get; } = new RenderTarget(1280, 720);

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
