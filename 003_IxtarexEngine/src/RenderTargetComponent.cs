/*
 * Renders the owning object's camera into a render target that the component owns. The render runs
 * from OnPostUpdate while playing and from OnEditorUpdate while stopped, so each mode has a single
 * render path. Before each render the target is recreated if its size or texture name no longer
 * matches the properties, and it is disposed on destroy.
 */
namespace Ixtarex.Engine
{
    using Ixtarex.Templates;

    [Component("Graphics/Render Target")]
    public class RenderTargetComponent : Component
    {
        public int Width { get; set; } = 256;
        public int Height { get; set; } = 256;

        RenderTarget target;

        protected override void OnCreate()
        {
            // A blank or whitespace-only name falls back to Path.
            if (string.IsNullOrWhiteSpace(OutputTextureName))
                OutputTextureName = Path;
        }

        public override void OnPostUpdate()
        {
            if (World.PlayMode != PlayMode.Stopped)
                Render();
        }

        public override void OnEditorUpdate()
        {
            if (World.PlayMode == PlayMode.Stopped)
                Render();
        }

        private void Render()
        {
            UdpateTarget();

            CameraComponent camera = GameObject.GetComponent<CameraComponent>();
            GameApplication.RenderFilter filter = GameApplication.RenderFilter.Scene3D;
            // Scene3D is always rendered; PostProcess is added only when PostProcessEnabled is
            // set.
            if (PostProcessEnabled) filter |= GameApplication.RenderFilter.PostProcess;

            // Nothing is rendered without a camera on the same object, or when Width or Height is
            // zero and no target exists.
            if (camera != null && target != null)
                World.Render(target, camera, filter);
        }

        private void UdpateTarget()
        {
            // The current target is kept only if width, height and texture name all match; for
            // example, changing Width from 256 to 512 falls through, and the old target is
            // disposed and replaced.
            if (target != null && target.Width == Width && target.Height == Height && target.ColorTexture.Name == OutputTextureName)
                return;

            target?.Dispose();
            target = null;
            // A target is created only when both dimensions are nonzero.
            if (Width != 0 && Height != 0)
            {
                target = new RenderTarget(Width, Height, PostProcessManager.RenderTargetPixelFormat, DepthFormat.Depth24Stencil8);
                // The name set here is what the check above compares against, so renaming
                // OutputTextureName also forces a new target.
                target.ColorTexture.Name = OutputTextureName;
            }
        }

        protected override void OnDestroy()
        {
            target?.Dispose();
            target = null;
        }

        public bool PostProcessEnabled { get; set; }
        public string OutputTextureName { get; set; }
    }
}
