using System;
using System.Linq;
using Ixtarex.Aspects;

namespace Ixtarex.Engine {
    using Mathf = GameMath;

    [FastAccess]
    public partial struct Color : IColor {
        /// <summary>
        /// Color floating-point array representation, with Red, Green, Blue and Alpha values in that order.
        /// </summary>
        public float R, G, B, A;
        
        /// <summary>
        /// Returns the color black.
        /// </summary>
        public static readonly Color Black = new Color(0, 0, 0, 1);

        /// <summary>
        /// Returns the color grey.
        /// </summary>
        public static readonly Color Grey = new Color(0.5f, 0.5f, 0.5f, 1);

        /// <summary>
        /// Returns the color white.
        /// </summary>
        public static readonly Color White = new Color(1, 1, 1, 1);

        /// <summary>
        /// Returns the color red.
        /// </summary>
        public static readonly Color Red = new Color(1, 0, 0, 1);

        /// <summary>
        /// Returns the color yellow.
        /// </summary>
        public static readonly Color Yellow = new Color(1, 1, 0, 1);

        /// <summary>
        /// Returns the color green.
        /// </summary>
        public static readonly Color Green = new Color(0, 1, 0, 1);

        /// <summary>
        /// Returns the color cyan.
        /// </summary>
        public static readonly Color Cyan = new Color(0, 1, 1, 1);

        /// <summary>
        /// Returns the color blue.
        /// </summary>
        public static readonly Color Blue = new Color(0, 0, 1, 1);

        /// <summary>
        /// Returns the color magenta.
        /// </summary>
        public static readonly Color Magenta = new Color(1, 0, 1, 1);

        /// <summary>
        /// Returns the color orange.
        /// </summary>
        public static readonly Color Orange = new Color(1, 0.5f, 0, 1);

        /// <summary>
        /// Returns a color with no red, with no blue, with no alpha, with no green.
        /// </summary>
        public static readonly Color Clear = new Color(0, 0, 0, 0);

        /// <summary>
        /// Returns the color maroon.
        /// </summary>
        public static readonly Color Maroon = new Color(0.5f, 0, 0, 1);

        /// <summary>
        /// Returns the color olive.
        /// </summary>
        public static readonly Color Olive = new Color(0.5f, 0.5f, 0, 1);

        /// <summary>
        /// Returns the color navy.
        /// </summary>
        public static readonly Color Navy = new Color(0, 0, 0.5f, 1);

        /// <summary>
        /// Returns the color purple;
        /// </summary>
        public static readonly Color Purple = new Color(0.5f, 0, 0.5f, 1);

        /// <summary>
        /// Default Texture for Normal Maps.
        /// </summary>
        public static readonly Color DefaultNormal = new Color(
            r: 0.5f, g: 0.5f, b: 1f, a: 1f);

        /// <summary>
        /// Initializes a new Color value with given floating-point values from 0 to 1.
        /// </summary>
        /// <param name="r"></param>
        /// <param name="g"></param>
        /// <param name="b"></param>
        /// <param name="a"></param>
        public Color(float r, float g, float b, float a = 1) {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        /// <summary>
        /// The alpha of the source color is ignored; omitting alpha yields an opaque color.
        /// </summary>
        public Color(Color color, float alpha = 1)
            : this(color.R, color.G, color.B, alpha) {
        }

        public static bool operator !=(Color lhs, Color rhs) {
            // Exact per-component float comparison, so colors from different computations may
            // differ by rounding and compare unequal.
            return lhs.R != rhs.R || 
                lhs.G != rhs.G ||
                lhs.B != rhs.B ||
                lhs.A != rhs.A;
        }

        public static bool operator ==(Color lhs, Color rhs) {
            return !(lhs != rhs);
        }

        public static Color operator *(Color c, float v) {
            // Alpha is scaled along with the color channels.
            return new Color(c.R*v, c.G*v, c.B*v, c.A*v);
        }

        public static Color operator /(Color c, float v) {
            return new Color(c.R / v, c.G / v, c.B / v, c.A / v);
        }

        public static Color operator *(float v, Color c) {
            return c*v;
        }

        public static Color operator +(Color x, Color y) {
            return new Color(x.R + y.R, x.G + y.G, x.B + y.B, x.A + y.A);
        }

        public static Color operator *(Color x, Color y) {
            return new Color(x.R * y.R, x.G * y.G, x.B * y.B, x.A * y.A);
        }

        public override bool Equals(object obj) {
            return obj is Color && this == (Color)obj;
        }

        public bool Equals(Color v) {
            return this == v;
        }

        public Color WithR(float R) {
            return new Color(R, G, B, A);
        }

        public Color WithG(float G) {
            return new Color(R, G, B, A);
        }

        public Color WithB(float B) {
            return new Color(R, G, B, A);
        }

        public Color WithA(float A) {
            return new Color(R, G, B, A);
        }

        public override int GetHashCode() {
            // Combines the four components with the multiply-and-add pattern so channel order
            // affects the hash.
            var hash = 17;
            hash = hash * 23 + R.GetHashCode();
            hash = hash * 23 + G.GetHashCode();
            hash = hash * 23 + B.GetHashCode();
            hash = hash * 23 + A.GetHashCode();
            return hash;
        }

        public Vector4 ToVector4() {
            return new Vector4(R, G, B, A);
        }

        public Vector3 ToVector3() {
            return new Vector3(R, G, B);
        }

        public override string ToString() {
            return String.Format("({0}, {1}, {2}, {3})", R, G, B, A);
        }

        /// <summary>
        /// Returns the perceptual luminosity of this color, weighting each component (R, G, B) by different amounts.
        /// </summary>
        public float Luminosity {
            // Weights sum to 1.00, so white has luminosity 1 and black 0.
            get { return this.R * 0.29f + this.G * 0.60f + this.B * 0.11f; }
        }

        /// <summary>
        /// Maps each color component from its linear representation to a gamma representation.
        /// </summary>
        /// <returns>A new color instance with values gamma-mapped.</returns>
        public Color ToLinearGamma() {
            // Raises each channel to 2.2 and leaves alpha untouched; 0.5 becomes about 0.218.
            return new Color(Mathf.Pow(R, 2.2f), Mathf.Pow(G, 2.2f), Mathf.Pow(B, 2.2f), A);
        }

        /// <summary>
        /// Maps each color component from its linear representation to a srgb gamma representation.
        /// </summary>
        /// <returns>A new color instance with values gamma-mapped.</returns>
        public Color ToSrgbGamma() {
            // The inverse exponent 1/2.2; 0.218 returns to about 0.5. Negative channels yield NaN.
            return new Color(Mathf.Pow(R, 1f / 2.2f), Mathf.Pow(G, 1f / 2.2f), Mathf.Pow(B, 1f / 2.2f), A);
        }

        /// <summary>
        /// Returns a new Color instance with minimum R, G, B and A values from both colors.
        /// </summary>
        /// <param name="a">The first color to compare minimum values with.</param>
        /// <param name="b">The second color to compare minimum values with.</param>
        /// <returns>A new Color instance with the smallest values between each color channel.</returns>
        public static Color Min(Color a, Color b) {
            return new Color(Mathf.Min(a.R, b.R), Mathf.Min(a.G, b.G), Mathf.Min(a.B, b.B), Mathf.Min(a.A, b.A));
        }

        /// <summary>
        /// Returns a new Color instance with maximum R, G, B and A values from both colors.
        /// </summary>
        /// <param name="a">The first color to compare maximum values with.</param>
        /// <param name="b">The second color to compare maximum values with.</param>
        /// <returns>A new Color instance with the greatest values between each color channel.</returns>
        public static Color Max(Color a, Color b) {
            return new Color(Mathf.Max(a.R, b.R), Mathf.Max(a.G, b.G), Mathf.Max(a.B, b.B), Mathf.Max(a.A, b.A));
        }

        /// <summary>
        /// Returns a color representing the same color, but lightened towards white color.
        /// </summary>
        /// <param name="ratio">The ratio to give towards white a color.</param>
        public Color ToWhite(float ratio) {
            // Alpha is not carried over; the result is always opaque.
            return new Color(Mathf.Lerp(R, 1f, ratio), Mathf.Lerp(G, 1f, ratio), Mathf.Lerp(B, 1f, ratio));
        }

        /// <summary>
        /// Returns a color representing the same color, but darkened towards black color.
        /// </summary>
        /// <param name="ratio">The ratio to give towards black a color.</param>
        public Color ToBlack(float ratio) {
            return new Color(Mathf.Lerp(R, 0f, ratio), Mathf.Lerp(G, 0f, ratio), Mathf.Lerp(B, 0f, ratio));
        }

        /// <summary>
        /// Returns the colors mixed by the luminosity and the ratio.
        /// </summary>
        /// <param name="ratio">0: grayscale color, 1: current color</param>
        public Color Saturate(float ratio) {
            var lum = Luminosity;
            // Lerping from gray toward the color lets ratios above 1 push saturation past the
            // original. Alpha is reset to 1.
            return new Color(Mathf.Lerp(lum, R, ratio), Mathf.Lerp(lum, G, ratio), Mathf.Lerp(lum, B, ratio));
        }

        /// <summary>
        /// Blends two colors by a linear ratio.
        /// </summary>
        /// <param name="a">The first color to mix.</param>
        /// <param name="b">The second color to mix.</param>
        /// <param name="ratio">The ratio to mix both colors.</param>
        public static Color Mix(Color a, Color b, float ratio) {
            return new Color(
                Mathf.Lerp(a.R, b.R, ratio), 
                Mathf.Lerp(a.G, b.G, ratio), 
                Mathf.Lerp(a.B, b.B, ratio), 
                Mathf.Lerp(a.A, b.A, ratio));
        }

        /// <summary>
        /// Converts a srgb gamma color into a linear space color.
        /// </summary>
        /// <param name="c">The color to convert from.</param>
        /// <returns>The same color, in a linear space.</returns>
        public static Color GammaToLinear(Color c) {
            return new Color(Mathf.Pow(c.R, 2.2f), Mathf.Pow(c.G, 2.2f), Mathf.Pow(c.B, 2.2f), c.A);
        }

        /// <summary>
        /// Converts a color from linear space color into srgb gamma space.
        /// </summary>
        /// <param name="c">The color to convert from.</param>
        /// <returns>The same color, in a srgb gamma space.</returns>
        public static Color LinearToGamma(Color c) {
            return new Color(Mathf.Pow(c.R, 1f / 2.2f), Mathf.Pow(c.G, 1f / 2.2f), Mathf.Pow(c.B, 1f / 2.2f), c.A);
        }

        /// <summary>
        /// Converts this color instance into a 32-bit quantized color.
        /// </summary>
        /// <returns></returns>
        public Color32 ToColor32() {
            return (Color32)this;
        }

        public void ToBytes(PixelFormat pixelFormat, byte[] bytes, int index) {
            unsafe {
                // Pins the array so the garbage collector cannot move it while the pointer
                // overload writes; no bounds check is made against index.
                fixed (byte* pbytes = bytes) {
                    ToBytes(pixelFormat, pbytes + index);
                }
            }
        }

        public unsafe void ToBytes(PixelFormat pixelFormat, byte* bytes) {
            switch (pixelFormat) {
                case PixelFormat.R16F:
                    // Half formats take 2 bytes per channel, so offsets step by 2.
                    Half.FromSingle(R).ToBytes(bytes);
                    break;
                case PixelFormat.RG16F:
                    Half.FromSingle(R).ToBytes(bytes);
                    Half.FromSingle(G).ToBytes(bytes + 2);
                    break;
                case PixelFormat.RGB16F:
                    Half.FromSingle(R).ToBytes(bytes);
                    Half.FromSingle(G).ToBytes(bytes + 2);
                    Half.FromSingle(B).ToBytes(bytes + 4);
                    break;
                case PixelFormat.RGBA16F:
                    Half.FromSingle(R).ToBytes(bytes);
                    Half.FromSingle(G).ToBytes(bytes + 2);
                    Half.FromSingle(B).ToBytes(bytes + 4);
                    Half.FromSingle(A).ToBytes(bytes + 6);
                    break;
                case PixelFormat.RGBA32F: {
                    float r = R;
                    float g = G;
                    float b = B;
                    float a = A;
                    *(int*)bytes = *(int*)&r;
                    ((int*)bytes)[1] = *(int*)&g;
                    ((int*)bytes)[2] = *(int*)&b;
                    ((int*)bytes)[3] = *(int*)&a;
                    break;
                }
                case PixelFormat.R8G8B8A8:
                case PixelFormat.R8G8B8A8_SRGB:
                case PixelFormat.B8G8R8A8:
                case PixelFormat.B8G8R8X8:
                case PixelFormat.B8G8R8:
                    // Byte formats quantize through Color32, which decides channel order and what
                    // happens to values outside 0..1.
                    ToColor32().ToBytes(pixelFormat, bytes);
                    break;
                default:
                    throw new InvalidOperationException("Invalid pixel format.");
            }
        }

        /// <summary>
        /// Reads the color from a byte array.
        /// </summary>
        /// <param name="pixelFormat">The representation of the data to read.</param>
        /// <param name="bytes">The byte data array.</param>
        /// <param name="index">The index to start reading from.</param>
        /// <returns>A new instance of the color.</returns>
        public static unsafe Color FromBytes(PixelFormat pixelFormat, byte[] bytes, int index) {
            fixed (byte* pbytes = bytes) {
                return FromBytes(pixelFormat, pbytes + index);
            }
        }

        public static unsafe Color FromBytes(PixelFormat pixelFormat, byte* bytes) {
            switch (pixelFormat) {
                case PixelFormat.R16F: {
                    float v0 = Half.FromBytes(bytes).ToSingle();
                    // A single channel is replicated into R, G and B so it reads as gray; alpha
                    // defaults to 1.
                    return new Color(v0, v0, v0);
                }
                case PixelFormat.RG16F: {
                    float v0 = Half.FromBytes(bytes).ToSingle();
                    float v1 = Half.FromBytes(bytes + 2).ToSingle();
                    // A missing blue channel reads as 0 and alpha as 1.
                    return new Color(v0, v1, 0);
                }
                case PixelFormat.RGB16F: {
                    return new Color(
                        Half.FromBytes(bytes).ToSingle(),
                        Half.FromBytes(bytes + 2).ToSingle(),
                        Half.FromBytes(bytes + 4).ToSingle());
                }
                case PixelFormat.RGBA16F: {
                    return new Color(
                        Half.FromBytes(bytes).ToSingle(),
                        Half.FromBytes(bytes + 2).ToSingle(),
                        Half.FromBytes(bytes + 4).ToSingle(),
                        Half.FromBytes(bytes + 6).ToSingle());
                }
                case PixelFormat.RGBA32F: {
                    // Reads 16 bytes matching the RGBA32F layout written by ToBytes.
                    float r = *(float*)(bytes + 0);
                    float g = *(float*)(bytes + 4);
                    float b = *(float*)(bytes + 8);
                    float a = *(float*)(bytes + 12);
                    return new Color(r, g, b, a);
                }
                case PixelFormat.R8G8B8A8:
                case PixelFormat.R8G8B8A8_SRGB:
                case PixelFormat.B8G8R8A8:
                case PixelFormat.B8G8R8X8:
                case PixelFormat.B8G8R8:
                    // Byte formats decode through Color32, which handles channel order and
                    // scaling.
                    return Color32.FromBytes(pixelFormat, bytes).ToColor();
                default:
                    throw new InvalidOperationException("Invalid pixel format.");
            }
        }
    }
}
