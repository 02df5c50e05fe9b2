// Stand-ins for renderer-wide quality policies that the performance options set: how outlines are
// drawn and how many top mipmap levels texture loading skips. The values are kept for the renderer
// to read; nothing is drawn or loaded here.
namespace Ixtarex.Engine
{
    public class OutlineManagerComponent : Component
    {
        public enum OutlineRenderTech
        {
            Stencil,
            ViewDependent
        }

        public static OutlineRenderTech RenderTech { get; set; } = OutlineRenderTech.Stencil;
    }

    public static class TexturePolicySelector
    {
        public static int SkipMipmapLevelCount { get; set; }
    }
}
