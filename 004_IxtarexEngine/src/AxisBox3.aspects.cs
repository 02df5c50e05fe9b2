/*
 * Maps AxisBox3's member names to tokens 1 to 5 and reads or writes those members by token through
 * IFastAccess; only MinEdge and MaxEdge accept writes, and writes to Points, IsEmpty and Center
 * are dropped without error.
 */
using System.Collections.Generic;
using Ixtarex.Aspects;

namespace Ixtarex.Engine {
    public partial struct AxisBox3 {
        private static Dictionary<FastTokenKey, int> __FastAccessMap;

        /// <summary>
        /// The generated token map that FastAccess finds by its form; the map is built lazily on
        /// first lookup.
        /// </summary>
        private static int GetFastToken(FastTokenKey fastTokenKey, int level) {
            if (__FastAccessMap == null) {
                __FastAccessMap = new Dictionary<FastTokenKey, int>(5) {
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.AxisBox3", "Points"), 1 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.AxisBox3", "IsEmpty"), 2 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.AxisBox3", "MinEdge"), 3 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.AxisBox3", "MaxEdge"), 4 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.AxisBox3", "Center"), 5 } };
            }
            int ret;
            __FastAccessMap.TryGetValue(fastTokenKey, out ret);
            // TryGetValue leaves ret at 0 for an unknown key, so that token fails in both
            // switches; Center at level 3 gives 5 | 3 << 24 = 50331653.
            return ret | level << 24;
        }

        void IFastAccess.SetFastValue(int token, int level, object value) {
            switch (token) {
                // The read-only properties: setting them does nothing.
                case 1: case 2: case 5: break;
                // Needs a boxed Vector3; any other boxed type throws InvalidCastException before
                // the field changes.
                case 3: MinEdge = (Vector3)value; break;
                case 4: MaxEdge = (Vector3)value; break;
                default: throw new FastAccessException(token);
            }
        }

        /// <summary>
        /// Value-type results come back boxed, so each read allocates.
        /// </summary>
        object IFastAccess.GetFastValue(int token, int level) {
            switch (token) {
                case 1: return Points;
                case 2: return IsEmpty;
                case 3: return MinEdge;
                case 4: return MaxEdge;
                case 5: return Center;
                default: throw new FastAccessException(token);
            }
        }
    }
}
