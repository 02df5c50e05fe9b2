namespace Ixtarex.Engine
{
    /// <summary>
    /// A tracked position for irradiance sampling; HasChanged tells (once) that it moved.
    /// </summary>
    public interface ISamplePosition
    {
        Vector3 Position { get; set; }
        bool HasChanged { get; }
    }
}
