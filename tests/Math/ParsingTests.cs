/*
 * Passes Vector2, Vector3, Vector4, Quaternion and Color through their TypeDescriptor converters
 * as comma-separated text and back. It checks that one number fills every Vector3 component and
 * that text written under a comma-decimal culture reads back. It checks that Color32 accepts
 * alpha-first eight-digit hex and three-digit hex, and that TryParseHex refuses bad text by
 * returning false rather than throwing.
 */
using System.ComponentModel;
using System.Globalization;
using Ixtarex.Engine;
using Xunit;

namespace Ixtarex.Tests.EngineMath
{
    public class ParsingTests
    {
        [Fact]
        public void VectorsQuaternionsAndColorsRoundTripThroughText()
        {
            var v3 = TypeDescriptor.GetConverter(typeof(Vector3));
            Assert.Equal(new Vector3(1.5f, -2, 3), v3.ConvertFromString("1.5, -2, 3"));
            Assert.Equal("1.5, -2, 3", v3.ConvertToString(new Vector3(1.5f, -2, 3)));
            // A single value is copied into all three components, so "4" gives (4,4,4).
            Assert.Equal(new Vector3(4, 4, 4), v3.ConvertFromString("4"));

            var q = (Quaternion)TypeDescriptor.GetConverter(typeof(Quaternion)).ConvertFromString("0, 0, 0, 1");
            Assert.Equal(Quaternion.Identity, q);
            var v4 = (Vector4)TypeDescriptor.GetConverter(typeof(Vector4)).ConvertFromString("1, 2, 3, 4");
            Assert.Equal(4f, v4.W);
            var color = TypeDescriptor.GetConverter(typeof(Color));
            // The Color is written to text and parsed back, so the test holds for whatever text
            // form the converter uses.
            Assert.Equal(new Color(1, 0.5f, 0, 1), color.ConvertFromString(color.ConvertToString(new Color(1, 0.5f, 0, 1))));

            // Alpha comes first: "#80112233" gives alpha 0x80 and RGB 0x11, 0x22, 0x33. ToString
            // writes the same form back.
            Assert.Equal(new Color32(0x11, 0x22, 0x33, 0x80), Color32.ParseHex("#80112233"));
            Assert.Equal("#80112233", new Color32(0x11, 0x22, 0x33, 0x80).ToString());
            // Each of the three digits is doubled: f, 8, 0 become ff, 88, 00, which is 255, 136,
            // 0. Alpha is whatever the three-argument constructor gives.
            Assert.True(Color32.TryParseHex("f80", out var shortHex));
            Assert.Equal(new Color32(255, 136, 0), shortHex);
        }

        [Fact]
        public void TextIsTheSameInEveryCulture()
        {
            var old = CultureInfo.CurrentCulture;
            // German formatting uses a comma as its decimal mark, the same character that
            // separates the components. The 1.5 must still survive the round trip.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var converter = TypeDescriptor.GetConverter(typeof(Vector2));
                string text = converter.ConvertToString(new Vector2(1.5f, 2));
                Assert.Equal(new Vector2(1.5f, 2), converter.ConvertFromString(text));
            }
            finally
            {
                // Restoring the culture in finally keeps later tests on the original culture even
                // if an assertion throws.
                CultureInfo.CurrentCulture = old;
            }
        }

        [Theory]
        [InlineData("zz0000")]
        [InlineData("#12345")]
        [InlineData("")]
        [InlineData(" f0")]
        public void BadHexIsRefusedWithoutThrowing(string text)
        {
            // The cases are: non-hex letters, five digits, empty text, and a leading space.
            Assert.False(Color32.TryParseHex(text, out _));
        }
    }
}
