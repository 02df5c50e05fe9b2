/*
 * Reads and writes Vector2 members by integer token: GetFastToken looks a type-and-member key up
 * in a nine-entry map built on first use, and SetFastValue and GetFastValue switch on the token.
 * Only X and Y are writable; tokens 3 to 9 read Sizzle, Length, LengthSq, IsZero, IsUnit, IsNaN
 * and Perpendicular, and setting them is silently ignored.
 */
using System.Collections.Generic;
using Ixtarex.Aspects;

namespace Ixtarex.Engine {
    public partial struct Vector2 {
        private static Dictionary<FastTokenKey, int> __FastAccessMap;

        /// <summary>
        /// The generated token map that FastAccess finds by its form; the map is built lazily on
        /// first lookup.
        /// </summary>
        private static int GetFastToken(FastTokenKey fastTokenKey, int level) {
            if (__FastAccessMap == null) {
                __FastAccessMap = new Dictionary<FastTokenKey, int>(9) {
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Vector2", "X"), 1 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Vector2", "Y"), 2 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Vector2", "Sizzle"), 3 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Vector2", "Length"), 4 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Vector2", "LengthSq"), 5 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Vector2", "IsZero"), 6 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Vector2", "IsUnit"), 7 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Vector2", "IsNaN"), 8 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Vector2", "Perpendicular"), 9 } };
            }
            int ret;
            __FastAccessMap.TryGetValue(fastTokenKey, out ret);
            // No entry means ret stays 0, a token both switches reject; the level fills bits 24
            // and up, so Length at level 2 gives 4 | 2 << 24 = 33554436.
            return ret | level << 24;
        }

        void IFastAccess.SetFastValue(int token, int level, object value) {
            switch (token) {
                // Only a boxed float unboxes here; a boxed double or int throws
                // InvalidCastException, and the write goes to the boxed Vector2 behind the
                // interface.
                case 1: X = (float)value; break;
                case 2: Y = (float)value; break;
                // The read-only properties: setting them does nothing.
                case 3: case 4: case 5: case 6: case 7: case 8: case 9: break;
                default: throw new FastAccessException(token);
            }
        }

        object IFastAccess.GetFastValue(int token, int level) {
            switch (token) {
                case 1: return X;
                case 2: return Y;
                case 3: return Sizzle;
                case 4: return Length;
                case 5: return LengthSq;
                case 6: return IsZero;
                case 7: return IsUnit;
                case 8: return IsNaN;
                case 9: return Perpendicular;
                // Unknown tokens, including 0 from a missed lookup, end in FastAccessException.
                default: throw new FastAccessException(token);
            }
        }
    }
}
