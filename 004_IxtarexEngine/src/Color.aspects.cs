/*
 * Gives Color name-based access to its fields through integer tokens, and registers
 * ColorTypeConverter for Color with TypeDescriptor when the type is first used. GetFastToken turns
 * a type-and-member key into a token, building its lookup table on the first call. SetFastValue
 * and GetFastValue switch on the token to write or read R, G, B, A or Luminosity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Ixtarex.Aspects;

namespace Ixtarex.Engine {
    using Mathf = GameMath;

    public partial struct Color : IFastAccess { 

			/// <summary>
			/// Stays null until the first GetFastToken call fills it.
			/// </summary>
			private static Dictionary<FastTokenKey, int> __FastAccessMap;
		
			static Color() {
            TypeDescriptor.AddAttributes(typeof(Color), new TypeConverterAttribute(typeof(ColorTypeConverter)));
			
			
			}
			
			private static int GetFastToken(FastTokenKey fastTokenKey, int level) {
            if (__FastAccessMap == null) {
                __FastAccessMap = new Dictionary<FastTokenKey,int>(5) {
						{ new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Color", "R"), 1 }, 
						{ new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Color", "G"), 2 }, 
						{ new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Color", "B"), 3 }, 
						{ new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Color", "A"), 4 }, 
						{ new FastTokenKey("[Ixtarex.Engine.Math.dll]Ixtarex.Engine.Color", "Luminosity"), 5 }	};
            }
            int ret;
            // When the key is not in the map, TryGetValue leaves ret at 0, so only the level bits
            // are returned.
            if (!__FastAccessMap.TryGetValue(fastTokenKey, out ret)) {
            }
			// Level goes in bits 24 and up; for example, "G" at level 1 gives 2 | 16777216 =
			// 16777218.
			ret |= level << 24;
            return ret;
        }

        void IFastAccess.SetFastValue(int token, int level, object value) {
            switch (token) {
                // The cast unboxes, so a boxed double or int throws InvalidCastException.
                case 1: R = (float)value; break;
                case 2: G = (float)value; break;
                case 3: B = (float)value; break;
                case 4: A = (float)value; break;
                // Luminosity is read-only, so setting it does nothing.
                case 5: break;
                default: throw new FastAccessException(token);
            }
        }

        object IFastAccess.GetFastValue(int token, int level) {
            switch (token) {
                case 1: return R;
                case 2: return G;
                case 3: return B;
                case 4: return A;
                // Computed from R, G and B on each read.
                case 5: return Luminosity;
                default: throw new FastAccessException(token);
            }
        }
    }
}
