namespace Ixtarex.Engine
{
    /// <summary>
    /// A 16-bit floating point number as it is stored in half-float pixel formats.
    /// </summary>
    public struct Half
    {
        private ushort bits;

        public static Half FromSingle(float value)
        {
            return new Half { bits = System.BitConverter.HalfToUInt16Bits((System.Half)value) };
        }

        public float ToSingle()
        {
            return (float)System.BitConverter.UInt16BitsToHalf(bits);
        }

        /// <summary>
        /// Reads the two bytes at <paramref name="bytes"/> in the machine's byte order.
        /// </summary>
        public static unsafe Half FromBytes(byte* bytes)
        {
            return new Half { bits = *(ushort*)bytes };
        }

        /// <summary>
        /// Writes the two bytes to <paramref name="bytes"/> in the machine's byte order.
        /// </summary>
        public unsafe void ToBytes(byte* bytes)
        {
            *(ushort*)bytes = bits;
        }
    }
}
