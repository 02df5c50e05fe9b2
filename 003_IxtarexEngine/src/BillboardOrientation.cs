namespace Ixtarex.Engine
{
    /// <summary>
    /// How a billboard turns to the camera; the number is the renderer's.
    /// </summary>
    public enum BillboardOrientation
    {
        ParallelToCameraAxis,
    }
}
