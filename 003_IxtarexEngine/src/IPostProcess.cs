namespace Ixtarex.Engine
{
    /// <summary>
    /// A full-screen pass that PostProcessManager runs after the render layer it names (the last
    /// layer when RenderLayer is empty), once per pass, from source into target.
    /// </summary>
    public interface IPostProcess
    {
        bool PostProcessEnabled { get; }
        string RenderLayer { get; }
        int PostProcessPassCount { get; }
        void PostProcess(RenderTarget source, RenderTarget target, RenderInfo renderInfo, int pass);
    }

    /// <summary>
    /// Renders the deferred layer into targets of the given formats; Compositor then combines them
    /// into the main target.
    /// </summary>
    public interface IDeferredRenderer
    {
        PixelFormat[] Formats { get; }
        IPostProcess Compositor { get; }
    }
}
