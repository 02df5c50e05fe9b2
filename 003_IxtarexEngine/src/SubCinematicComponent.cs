/*
 * Declares a sub-cinematic variant of CinematicComponent with no members of its own, so its
 * fast-access table is empty. Every token lookup forwards to CinematicComponent one level higher.
 * Level-0 gets return null, and level-0 sets are ignored.
 */
#pragma warning disable
namespace Ixtarex.Engine
{
    using Ixtarex.Aspects;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    [Component("Sub Cinematuc", true)]
    public class SubCinematicComponent : CinematicComponent, IFastAccess
    {
        private static Dictionary<FastTokenKey, int> fastTokens;

        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level != 0)
            {
                base.SetFastValue(token, level - 1, value);
            }
        }

        object IFastAccess.GetFastValue(int token, int level)
        {
            // Nonzero levels go to CinematicComponent with one level removed.
            if (level != 0)
            {
                return base.GetFastValue(token, level - 1);
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static int FastTokenFactory_GetFieldToken(FastTokenKey fastTokenKey, int level)
        {
            if (fastTokens == null)
            {
                // An empty table means no name is ever found at this level.
                Dictionary<FastTokenKey, int> dictionary = new Dictionary<FastTokenKey, int>(0);
                fastTokens = dictionary;
            }
            int num = 0;
            if (fastTokens.TryGetValue(fastTokenKey, out num))
            {
                num |= level << 0x18;
            }
            else
            {
                // Every name resolves in CinematicComponent or above, at level + 1.
                num = CinematicComponent.FastTokenFactory_GetFieldToken(fastTokenKey, level + 1);
            }
            return num;
        }
    }
}
