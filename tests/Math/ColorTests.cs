/*
 * Checks colour mixing, the gamma round trip, packing into pixel formats and conversion through
 * HSV, XYZ and Lab. Near compares only the R, G and B channels, each within 1e-3.
 */
using Ixtarex.Engine;
using Ixtarex.Imaging;
using Xunit;

namespace Ixtarex.Tests.EngineMath
{
    public class ColorTests
    {
        static void Near(Color expected, Color actual)
        {
            Assert.True(GameMath.Abs(expected.R - actual.R) < 1e-3f && GameMath.Abs(expected.G - actual.G) < 1e-3f
                && GameMath.Abs(expected.B - actual.B) < 1e-3f, $"expected {expected}, got {actual}");
        }

        [Fact]
        public void ColorsMixConvertAndPack()
        {
            // Halfway between black and white is gray 0.5, with alpha 1.
            Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 1), Color.Mix(Color.Black, Color.White, 0.5f));
            Near(new Color(0.5f, 0.25f, 1), Color.GammaToLinear(Color.LinearToGamma(new Color(0.5f, 0.25f, 1))));

            var bytes = new byte[8];
            new Color(1, 0.5f, 0, 1).ToBytes(PixelFormat.B8G8R8A8, bytes, 0);
            // B8G8R8A8 writes blue first: (1, 0.5, 0, 1) becomes 0, 128, 255, 255, where 0.5 × 255
            // = 127.5 rounds to 128.
            Assert.Equal(new byte[] { 0, 128, 255, 255 }, bytes[..4]);
            Assert.Equal(4, PixelFormat.BGRA8.SizeInBytes());
            new Color(0.25f, 2, 0, 1).ToBytes(PixelFormat.RG16F, bytes, 0);
            // The half-float format keeps the value 2, outside the 0 to 1 range.
            Assert.Equal(2f, Color.FromBytes(PixelFormat.RG16F, bytes, 0).G);

            var orange = new Color(1, 0.5f, 0.25f);
            Near(orange, ((HsvColor)orange).ToRgb());
            Near(orange, XyzColor.FromRgb(orange).ToRgb());
            Near(orange, LabColor.FromRgb(orange).ToRgb());
        }
    }
}
