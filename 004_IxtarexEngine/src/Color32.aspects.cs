/*
 * Exposes Color32's R, G, B and A channels through IFastAccess by token 1 to 4, with GetFastToken
 * turning a type-and-member key into that token; this part declares the IFastAccess interface
 * itself.
 */
using System.Collections.Generic;
using Ixtarex.Aspects;

namespace Ixtarex.Engine {
    public partial struct Color32 : IFastAccess {
        private static Dictionary<FastTokenKey, int> __FastAccessMap;

        /// <summary>
        /// The generated token map that FastAccess finds by its form; the map is built lazily on
        /// first lookup.
        /// </summary>
        private static int GetFastToken(FastTokenKey fastTokenKey, int level) {
            if (__FastAccessMap == null) {
                __FastAccessMap = new Dictionary<FastTokenKey, int>(4) {
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Color32", "R"), 1 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Color32", "G"), 2 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Color32", "B"), 3 },
                    { new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Color32", "A"), 4 } };
            }
            int ret;
            __FastAccessMap.TryGetValue(fastTokenKey, out ret);
            // A missing key yields token 0 and later a FastAccessException; B at level 1 gives 3 |
            // 1 << 24 = 16777219.
            return ret | level << 24;
        }

        void IFastAccess.SetFastValue(int token, int level, object value) {
            switch (token) {
                // The value must be a boxed byte: a boxed int such as 255 fails the unboxing cast
                // with InvalidCastException.
                case 1: R = (byte)value; break;
                case 2: G = (byte)value; break;
                case 3: B = (byte)value; break;
                case 4: A = (byte)value; break;
                default: throw new FastAccessException(token);
            }
        }

        object IFastAccess.GetFastValue(int token, int level) {
            switch (token) {
                // Channels are returned boxed as byte.
                case 1: return R;
                case 2: return G;
                case 3: return B;
                case 4: return A;
                default: throw new FastAccessException(token);
            }
        }
    }
}
