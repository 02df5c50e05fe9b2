namespace Ixtarex.Engine
{
    /// <summary>
    /// The tone map's colour correction: black and white points and saturation.
    /// </summary>
    public struct ColorAdjustParameters
    {
        public Vector3 BlackPoint;
        public Vector3 WhitePoint;
        public float Saturation;
    }

    /// <summary>
    /// An active component that changes the tone map's colour correction; adjusters are chained,
    /// each receiving the previous one's result.
    /// </summary>
    public interface IColorAdjuster
    {
        ColorAdjustParameters ApplyColorAdjustParameters(ColorAdjustParameters parameters);
    }
}
