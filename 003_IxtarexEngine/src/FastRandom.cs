using System;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Seeded xorshift generator: the same seed gives the same sequence on every machine, which
    /// the commander's deterministic simulation relies on.
    /// </summary>
    public class FastRandom
    {
        private uint x, y, z, w;

        public FastRandom()
            : this(Environment.TickCount)
        {
        }

        public FastRandom(int seed)
        {
            x = (uint)seed;
            y = 842502087;
            z = 3579807591;
            w = 273326509;
        }

        public uint NextUInt()
        {
            uint t = x ^ (x << 11);
            x = y;
            y = z;
            z = w;
            return w = w ^ (w >> 19) ^ t ^ (t >> 8);
        }

        /// <summary>
        /// In [0, 1).
        /// </summary>
        public double NextDouble()
        {
            return NextUInt() * (1.0 / (uint.MaxValue + 1.0));
        }
    }
}
