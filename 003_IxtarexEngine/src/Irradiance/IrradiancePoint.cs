using System;

namespace Ixtarex.Engine.Irradiance
{
    /// <summary>
    /// Incoming light at a position as real spherical harmonics: Data holds Coefficients × Channels
    /// floats, coefficient-major (for 3 bands and RGB: 9 coefficients of r, g, b). The basis is
    /// Y00 = 0.282095, Y1-1 = 0.488603 y, Y10 = 0.488603 z, Y11 = 0.488603 x,
    /// Y2-2 = 1.092548 xy, Y2-1 = 1.092548 yz, Y20 = 0.315392 (3z² - 1), Y21 = 1.092548 xz,
    /// Y22 = 0.546274 (x² - y²).
    /// </summary>
    public class IrradiancePoint
    {
        public static readonly IrradiancePoint Default = new IrradiancePoint(Vector3.Zero, 3, 3, new float[27], Color.Black, Vector3.Zero);

        /// <summary>
        /// The cosine-lobe convolution of each band divided by π, so that irradiance / π comes out.
        /// </summary>
        static readonly float[] BandScale = { 1f, 2f / 3f, 1f / 4f };

        public IrradiancePoint(Vector3 position, int bands, int channels, float[] data, Color dominantColor, Vector3 dominantDirection)
        {
            if (data.Length != bands * bands * channels)
                throw new ArgumentException("Expected " + bands * bands * channels + " coefficients.");
            Position = position;
            Bands = bands;
            Channels = channels;
            Data = data;
            DominantColor = dominantColor;
            DominantDirection = dominantDirection;
        }

        public Vector3 Position { get; private set; }
        public int Bands { get; private set; }
        public int Channels { get; private set; }
        public float[] Data { get; private set; }
        public Color DominantColor { get; private set; }
        public Vector3 DominantDirection { get; private set; }

        public float this[int coefficient, int channel]
        {
            get { return Data[coefficient * Channels + channel]; }
        }

        /// <summary>
        /// A new point weight of the way from this one to other (0 gives this, 1 gives other).
        /// </summary>
        public IrradiancePoint Lerp(IrradiancePoint other, float weight)
        {
            var data = new float[Data.Length];
            for (int i = 0; i < data.Length; i++)
                data[i] = Data[i] + (other.Data[i] - Data[i]) * weight;
            return new IrradiancePoint(GameMath.Lerp(Position, other.Position, weight), Bands, Channels, data,
                Color.Mix(DominantColor, other.DominantColor, weight), GameMath.Lerp(DominantDirection, other.DominantDirection, weight));
        }

        /// <summary>
        /// Moves each coefficient's colour away from (above 1) or towards (below 1) its luminance.
        /// </summary>
        public void InPlaceSaturate(float saturation)
        {
            for (int i = 0; i < Data.Length; i += Channels)
            {
                float luminance = Luminance(Data[i], Data[i + 1], Data[i + 2]);
                for (int c = 0; c < 3; c++)
                    Data[i + c] = luminance + (Data[i + c] - luminance) * saturation;
            }
        }

        public void InPlaceScale(float scale)
        {
            for (int i = 0; i < Data.Length; i++)
                Data[i] *= scale;
        }

        /// <summary>
        /// The direction the light comes from most: the luminance of the linear band, normalised
        /// (zero when the light is even all round).
        /// </summary>
        public Vector3 ExtractDominantLightDirection()
        {
            var direction = new Vector3(CoefficientLuminance(3), CoefficientLuminance(1), CoefficientLuminance(2));
            return direction.LengthSq > 0 ? direction.GetNormalized() : Vector3.Zero;
        }

        /// <summary>
        /// The light a diffuse surface of the given colour facing normal reflects (irradiance / π
        /// times albedo), using the first bands bands.
        /// </summary>
        public Color GetDiffuse(Vector3 normal, Color albedo, int bands)
        {
            float[] basis = Basis(normal);
            float[] rgb = new float[3];
            for (int k = 0; k < Math.Min(bands, Bands) * Math.Min(bands, Bands); k++)
            {
                float scale = BandScale[k < 1 ? 0 : k < 4 ? 1 : 2] * basis[k];
                for (int c = 0; c < 3; c++)
                    rgb[c] += this[k, c] * scale;
            }
            return new Color(Math.Max(0, rgb[0]) * albedo.R, Math.Max(0, rgb[1]) * albedo.G, Math.Max(0, rgb[2]) * albedo.B, albedo.A);
        }

        /// <summary>
        /// The nine basis functions at a unit direction.
        /// </summary>
        internal static float[] Basis(Vector3 n)
        {
            return new[] {
                0.282095f,
                0.488603f * n.Y, 0.488603f * n.Z, 0.488603f * n.X,
                1.092548f * n.X * n.Y, 1.092548f * n.Y * n.Z, 0.315392f * (3 * n.Z * n.Z - 1), 1.092548f * n.X * n.Z, 0.546274f * (n.X * n.X - n.Y * n.Y),
            };
        }

        float CoefficientLuminance(int coefficient)
        {
            return Luminance(this[coefficient, 0], this[coefficient, 1], this[coefficient, 2]);
        }

        static float Luminance(float r, float g, float b)
        {
            return 0.2126f * r + 0.7152f * g + 0.0722f * b;
        }
    }
}
