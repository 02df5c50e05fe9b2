/*
 * Gives token-based access to AxisBox2's members: GetFastToken turns a type-and-member key into a
 * token from 1 to 6, and the two switches read or write by that token. Only MinEdge and MaxEdge
 * can be written; the others are read-only.
 */
using System.Collections.Generic;
using Ixtarex.Aspects;

namespace Ixtarex.Engine {
    public partial struct AxisBox2 {
        private static Dictionary<FastTokenKey, int> __FastAccessMap;

        /// <summary>
        /// The generated token map that FastAccess finds by its form; the map is built lazily on
        /// first lookup.
        /// </summary>
        private static int GetFastToken(FastTokenKey fastTokenKey, int level) {
            if (__FastAccessMap == null) {
                __FastAccessMap = new Dictionary<FastTokenKey, int>(6) {
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.AxisBox2", "Extent"), 1 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.AxisBox2", "Points"), 2 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.AxisBox2", "IsEmpty"), 3 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.AxisBox2", "MinEdge"), 4 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.AxisBox2", "MaxEdge"), 5 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.AxisBox2", "Center"), 6 } };
            }
            int ret;
            __FastAccessMap.TryGetValue(fastTokenKey, out ret);
            // A key not in the map gives 0, which both switches reject with FastAccessException;
            // the level sits from bit 24 up, so MaxEdge at level 1 gives 5 | 1 << 24 = 16777221.
            return ret | level << 24;
        }

        void IFastAccess.SetFastValue(int token, int level, object value) {
            switch (token) {
                // The read-only properties: setting them does nothing.
                case 1: case 2: case 3: case 6: break;
                // The value must be a boxed Vector2, or the unboxing cast throws
                // InvalidCastException; the write changes the boxed struct, not a caller's unboxed
                // copy.
                case 4: MinEdge = (Vector2)value; break;
                case 5: MaxEdge = (Vector2)value; break;
                default: throw new FastAccessException(token);
            }
        }

        object IFastAccess.GetFastValue(int token, int level) {
            switch (token) {
                case 1: return Extent;
                case 2: return Points;
                case 3: return IsEmpty;
                case 4: return MinEdge;
                case 5: return MaxEdge;
                case 6: return Center;
                default: throw new FastAccessException(token);
            }
        }
    }
}
