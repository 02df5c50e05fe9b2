using System.Runtime.InteropServices;

namespace Ixtarex.Engine.UI.Flash.Geom
{
    /// <summary>
    /// Per-channel multiply and add (red, green, blue, alpha) as the native Flash player keeps it;
    /// a * b applies a first, then b.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ColorTransform
    {
        public float RedMultiplier, RedOffset;
        public float GreenMultiplier, GreenOffset;
        public float BlueMultiplier, BlueOffset;
        public float AlphaMultiplier, AlphaOffset;

        /// <summary>
        /// Offsets default to 0, so Identity leaves every channel unchanged.
        /// </summary>
        public static readonly ColorTransform Identity = new ColorTransform { RedMultiplier = 1, GreenMultiplier = 1, BlueMultiplier = 1, AlphaMultiplier = 1 };

        public static ColorTransform operator *(ColorTransform a, ColorTransform b)
        {
            ColorTransform c;
            c.RedMultiplier = a.RedMultiplier * b.RedMultiplier;
            // The combined offset is a's offset scaled by b's multiplier plus b's offset. a = x0.5
            // +10 then b = x2 +4 gives x1 +24.
            c.RedOffset = a.RedOffset * b.RedMultiplier + b.RedOffset;
            c.GreenMultiplier = a.GreenMultiplier * b.GreenMultiplier;
            c.GreenOffset = a.GreenOffset * b.GreenMultiplier + b.GreenOffset;
            c.BlueMultiplier = a.BlueMultiplier * b.BlueMultiplier;
            c.BlueOffset = a.BlueOffset * b.BlueMultiplier + b.BlueOffset;
            c.AlphaMultiplier = a.AlphaMultiplier * b.AlphaMultiplier;
            c.AlphaOffset = a.AlphaOffset * b.AlphaMultiplier + b.AlphaOffset;
            return c;
        }
    }
}
