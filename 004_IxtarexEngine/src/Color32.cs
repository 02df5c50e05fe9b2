/*
 * Holds a color as four byte channels and converts it between packed forms: raw pixel bytes in
 * several layouts, a 32-bit ARGB integer, and hex text. The byte-array entry points pin the array
 * and pass a pointer to the pointer overloads, which do the per-format work. Float pixel formats
 * detour through Color, using the implicit operator declared in the other part of this struct on
 * the way out and Color's ToColor32 on the way back. Hex parsing and ToString both put alpha
 * first, so the "#AARRGGBB" text from ToString parses back to the same value.
 */
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Color with 8 bits per channel.
    /// </summary>
    [FastAccess]
    public partial struct Color32 : System.IEquatable<Color32>, IColor
    {
        /// <summary>
        /// Channels are public and mutable, each 0 to 255, and no other state depends on them, so
        /// callers may assign them directly.
        /// </summary>
        public byte R;
        public byte G;
        public byte B;
        public byte A;

        /// <summary>
        /// Every named color is fully opaque (alpha 255); the gray steps sit at 64, 128, 192 and
        /// 224.
        /// </summary>
        public static readonly Color32 Red = new Color32(255, 0, 0, 255);
        public static readonly Color32 Green = new Color32(0, 255, 0, 255);
        public static readonly Color32 Blue = new Color32(0, 0, 255, 255);
        public static readonly Color32 Yellow = new Color32(255, 255, 0, 255);
        public static readonly Color32 Cyan = new Color32(0, 255, 255, 255);
        public static readonly Color32 Magenta = new Color32(255, 0, 255, 255);
        public static readonly Color32 Black = new Color32(0, 0, 0, 255);
        public static readonly Color32 DarkGray = new Color32(64, 64, 64, 255);
        public static readonly Color32 Gray = new Color32(128, 128, 128, 255);
        public static readonly Color32 Silver = new Color32(192, 192, 192, 255);
        public static readonly Color32 LightSilver = new Color32(224, 224, 224, 255);
        public static readonly Color32 White = new Color32(255, 255, 255, 255);

        /// <summary>
        /// Alpha defaults to 255, so a three-argument call gives an opaque color.
        /// </summary>
        public Color32(byte r, byte g, byte b, byte a = 255)
        {
            this.R = r;
            this.G = g;
            this.B = b;
            this.A = a;
        }

        /// <summary>
        /// Copies only the source's color channels. Alpha is set from a and defaults to 255 rather
        /// than keeping the source's alpha, e.g. new Color32(c, 128) gives c at alpha 128.
        /// </summary>
        public Color32(Color32 color, byte a = 255)
        {
            this.R = color.R;
            this.G = color.G;
            this.B = color.B;
            this.A = a;
        }

        /// <summary>
        /// Each WithX parameter shadows the field of the same name, so the constructor gets the new
        /// value for that channel and the current fields for the other three; this instance is left
        /// unchanged.
        /// </summary>
        public Color32 WithR(byte R)
        {
            return new Color32(R, G, B, A);
        }

        public Color32 WithG(byte G)
        {
            return new Color32(R, G, B, A);
        }

        public Color32 WithB(byte B)
        {
            return new Color32(R, G, B, A);
        }

        public Color32 WithA(byte A)
        {
            return new Color32(R, G, B, A);
        }

        /// <summary>
        /// Export the structure to a byte array.
        /// </summary>
        public void ToBytes(PixelFormat pixelFormat, byte[] bytes, int index)
        {
            // The array is pinned for the duration of the write and the pointer is advanced by
            // index. Nothing below checks bounds, so index plus pixelFormat.SizeInBytes() must lie
            // within the array.
            unsafe
            {
                fixed (byte* p = bytes)
                {
                    ToBytes(pixelFormat, p + index);
                }
            }
        }

        /// <summary>
        /// Export the structure to a byte array.
        /// </summary>
        public unsafe void ToBytes(PixelFormat pixelFormat, byte* bytes)
        {
            // Each case writes exactly one pixel in that layout: four bytes for the 8-bit RGBA and
            // BGRA forms, three for B8G8R8. The sRGB variant stores the bytes unchanged, with no
            // color-space conversion.
            switch (pixelFormat)
            {
                case PixelFormat.R8G8B8A8:
                case PixelFormat.R8G8B8A8_SRGB:
                    bytes[0] = R;
                    bytes[1] = G;
                    bytes[2] = B;
                    bytes[3] = A;
                    break;
                case PixelFormat.B8G8R8A8:
                    bytes[0] = B;
                    bytes[1] = G;
                    bytes[2] = R;
                    bytes[3] = A;
                    break;
                case PixelFormat.B8G8R8X8:
                    bytes[0] = B;
                    bytes[1] = G;
                    bytes[2] = R;
                    // The X layout still takes four bytes; the padding byte is written as 255
                    // whatever A holds.
                    bytes[3] = 255;
                    break;
                case PixelFormat.B8G8R8:
                    bytes[0] = B;
                    bytes[1] = G;
                    bytes[2] = R;
                    break;
                case PixelFormat.R16F:
                case PixelFormat.RG16F:
                case PixelFormat.RGB16F:
                case PixelFormat.RGBA16F:
                // Float formats are written by converting to Color, which divides each channel by
                // 255, and letting Color write the bytes.
                case PixelFormat.RGBA32F:
                    // Slow
                    ((Color)this).ToBytes(pixelFormat, bytes);
                    break;
                default:
                    {
                        // Formats with no case here, such as Default or the packed 10- and 11-bit
                        // formats, throw without writing anything.
                        throw new System.InvalidOperationException("Invalid pixel format.");
                    }
            }
        }

        /// <summary>
        /// Load the structure from a byte array.
        /// </summary>
        public static Color32 FromBytes(PixelFormat pixelFormat, byte[] bytes, int index)
        {
            // Same pinning and offset rule as the array ToBytes: the format's byte size must fit
            // from index onward.
            unsafe
            {
                fixed (byte* p = bytes)
                {
                    return Color32.FromBytes(pixelFormat, p + index);
                }
            }
        }

        /// <summary>
        /// Load the structure from a byte array.
        /// </summary>
        public static unsafe Color32 FromBytes(PixelFormat pixelFormat, byte* bytes)
        {
            switch (pixelFormat)
            {
                case PixelFormat.R8G8B8A8:
                case PixelFormat.R8G8B8A8_SRGB:
                    return new Color32(bytes[0], bytes[1], bytes[2], bytes[3]);
                case PixelFormat.B8G8R8A8:
                    // BGRA order is swapped back into the constructor's R, G, B order: bytes 2, 1
                    // and 0 are red, green and blue.
                    return new Color32(bytes[2], bytes[1], bytes[0], bytes[3]);
                case PixelFormat.B8G8R8X8:
                case PixelFormat.B8G8R8:
                    // Neither layout stores alpha, so the result is always opaque; for B8G8R8 only
                    // three bytes are read.
                    return new Color32(bytes[2], bytes[1], bytes[0], 255);
                case PixelFormat.R16F:
                case PixelFormat.RG16F:
                case PixelFormat.RGB16F:
                case PixelFormat.RGBA16F:
                // Float pixels are decoded by Color and then reduced to bytes through its
                // ToColor32, so the result keeps only 8 bits per channel.
                case PixelFormat.RGBA32F:
                    // Slow
                    return Color.FromBytes(pixelFormat, bytes).ToColor32();
                default:
                    {
                        throw new System.InvalidOperationException("Invalid pixel format.");
                    }
            }
        }

        /// <summary>
        /// Unpacks 0xAARRGGBB, with alpha in the high byte and blue in the low byte; e.g.
        /// 0x80FF0000 gives A 128, R 255, G 0, B 0.
        /// </summary>
        public static Color32 FromARGB(uint argb)
        {
            var A = (byte)((argb & 0xff000000) >> 24);
            var R = (byte)((argb & 0x00ff0000) >> 16);
            var G = (byte)((argb & 0x0000ff00) >> 8);
            var B = (byte)((argb & 0x000000ff) >> 0);
            return new Color32(R, G, B, A);
        }

        public uint ToARGB()
        {
            // Inverse of FromARGB. Each byte is widened to uint before shifting, so the whole
            // expression stays uint and alpha 255 lands in the top byte as 0xFF000000.
            return ((uint)A << 24) | ((uint)R << 16) | ((uint)G << 8) | ((uint)B << 0);
        }

        /// <summary>
        /// Each float channel is clamped to 0..1, scaled by 255, and rounded by adding 0.5 before
        /// the truncating cast. For example, 0.999 gives 254.745 + 0.5, which becomes 255
        /// (truncation alone would give 254), and any value above 1 gives 255.
        /// </summary>
        public static explicit operator Color32(Color color)
        {
            return new Color32()
            {
                R = (byte)(255f * GameMath.Clamp01(color.R) + 0.5f),
                G = (byte)(255f * GameMath.Clamp01(color.G) + 0.5f),
                B = (byte)(255f * GameMath.Clamp01(color.B) + 0.5f),
                A = (byte)(255f * GameMath.Clamp01(color.A) + 0.5f),
            };
        }

        /// <summary>
        /// Goes through the implicit operator in the other part of this struct, which divides each
        /// channel by 255.
        /// </summary>
        public Color ToColor()
        {
            return (Color)this;
        }

        public bool Equals(Color32 other)
        {
            // Equal only when all four channels match, alpha included.
            return R == other.R && G == other.G && B == other.B && A == other.A;
        }

        public override bool Equals(object obj)
        {
            return obj is Color32 && Equals((Color32)obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static bool TryParseHex(string hexColor, out Color32 color)
        {
            // Every leading '#' is stripped, so "#fff" and "##fff" both reach the length checks as
            // "fff". A null string throws here instead of returning false.
            hexColor = hexColor.TrimStart('#');
            // Anything but hex digits is refused like a wrong length.
            if (!uint.TryParse(hexColor, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out _))
            {
                // On any failure the out value is Black, so a caller that ignores the return value
                // still gets an opaque color.
                color = Black;
                return false;
            }
            // Three digits are shorthand, and multiplying each digit by 17 repeats the nibble. For
            // example, "F80" gives R 15*17 = 255, G 8*17 = 136 and B 0, at full alpha.
            if (hexColor.Length == 3)
            {
                int r = int.Parse(hexColor.Substring(0, 1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                int g = int.Parse(hexColor.Substring(1, 1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                int b = int.Parse(hexColor.Substring(2, 1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                color = new Color32((byte)(r * 17), (byte)(g * 17), (byte)(b * 17), 255);
                return true;
            }
            else if (hexColor.Length == 6)
            {
                // Six digits are RRGGBB, with alpha fixed at 255.
                color = new Color32(byte.Parse(hexColor.Substring(0, 2), System.Globalization.NumberStyles.HexNumber),
                                    byte.Parse(hexColor.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
                                    byte.Parse(hexColor.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
                                    255);
                return true;
            }
            else if (hexColor.Length == 8)
            {
                // Eight digits are read alpha first, as AARRGGBB, which matches ToString and
                // ToARGB; e.g. "80FF0000" gives red at alpha 128.
                color = new Color32(byte.Parse(hexColor.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
                                    byte.Parse(hexColor.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
                                    byte.Parse(hexColor.Substring(6, 2), System.Globalization.NumberStyles.HexNumber),
                                    byte.Parse(hexColor.Substring(0, 2), System.Globalization.NumberStyles.HexNumber));
                return true;
            }
            else
            {
                // Any other length fails even when every digit is valid, e.g. "12345".
                color = Black;
                return false;
            }
        }

        public static Color32 ParseHex(string hexColor)
        {
            Color32 color;
            // Accepts the same formats as TryParseHex, but a failure raises
            // InvalidOperationException instead of yielding Black.
            if (!TryParseHex(hexColor, out color))
                throw new System.InvalidOperationException("Can't parse hex color.");

            return color;
        }

        /// <summary>
        /// Uppercase digits, indexed by nibble value 0 to 15.
        /// </summary>
        private static char[] hexChars = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

        /// <summary>
        /// Always produces nine characters, "#AARRGGBB" in uppercase hex; e.g. opaque red gives
        /// "#FFFF0000". A capacity of 10 holds that without growing.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder(10);
            sb.Append('#');
            sb.Append(hexChars[(A & 0xF0) >> 4]);
            sb.Append(hexChars[(A & 0x0F)]);
            sb.Append(hexChars[(R & 0xF0) >> 4]);
            sb.Append(hexChars[(R & 0x0F)]);
            sb.Append(hexChars[(G & 0xF0) >> 4]);
            sb.Append(hexChars[(G & 0x0F)]);
            sb.Append(hexChars[(B & 0xF0) >> 4]);
            sb.Append(hexChars[(B & 0x0F)]);
            return sb.ToString();
        }
    }
}
