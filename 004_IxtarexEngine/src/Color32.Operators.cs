namespace Ixtarex.Engine
{
    public partial struct Color32
    {
        /// <summary>
        /// Ensures Init_ColorExtension has run before the first use of any Color32 member.
        /// </summary>
        static Color32()
        {
            Init_ColorExtension();
        }

        /// <summary>
        /// The hook a further part of this partial struct may implement; without one the call
        /// above is left out.
        /// </summary>
        static partial void Init_ColorExtension();

        /// <summary>
        /// Divides by 255, so 255 maps to 1.0 and 128 maps to about 0.502. Converting back through
        /// the rounding explicit operator returns the same byte.
        /// </summary>
        public static implicit operator Color(Color32 color)
        {
            const float InvByteMax = 1.0f / 255f;
            return new Color()
            {
                R = (color.R * InvByteMax),
                G = (color.G * InvByteMax),
                B = (color.B * InvByteMax),
                A = (color.A * InvByteMax),
            };
        }
    }
}
