namespace Ixtarex.Engine
{
    /// <summary>
    /// Something with bounds in world space.
    /// </summary>
    public interface IBounded
    {
        AxisBox3 WorldBoundingBox { get; }
    }
}
