/*
 * Reads and writes Angle's radians field and its Radians and Degrees properties by integer token,
 * with GetFastToken mapping a type-and-member key to that token.
 */
using System.Collections.Generic;
using Ixtarex.Aspects;

namespace Ixtarex.Engine {
    public partial struct Angle {
        private static Dictionary<FastTokenKey, int> __FastAccessMap;

        /// <summary>
        /// The generated token map that FastAccess finds by its form; the map is built lazily on
        /// first lookup.
        /// </summary>
        private static int GetFastToken(FastTokenKey fastTokenKey, int level) {
            if (__FastAccessMap == null) {
                __FastAccessMap = new Dictionary<FastTokenKey, int>(3) {
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Angle", "radians"), 1 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Angle", "Radians"), 2 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Angle", "Degrees"), 3 } };
            }
            int ret;
            __FastAccessMap.TryGetValue(fastTokenKey, out ret);
            // An unknown key leaves ret at 0, which neither switch accepts; the level goes in the
            // top byte, so Degrees at level 2 gives 3 | 2 << 24 = 33554435.
            return ret | level << 24;
        }

        void IFastAccess.SetFastValue(int token, int level, object value) {
            switch (token) {
                // Unboxing needs exactly a boxed float; since Angle is a struct, the write lands
                // on the boxed copy behind the interface.
                case 1: radians = (float)value; break;
                case 2: Radians = (float)value; break;
                case 3: Degrees = (float)value; break;
                default: throw new FastAccessException(token);
            }
        }

        object IFastAccess.GetFastValue(int token, int level) {
            switch (token) {
                case 1: return radians;
                case 2: return Radians;
                case 3: return Degrees;
                default: throw new FastAccessException(token);
            }
        }
    }
}
