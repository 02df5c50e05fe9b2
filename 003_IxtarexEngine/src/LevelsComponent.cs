using Ixtarex.Aspects;
using Ixtarex.Util;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace Ixtarex.Engine
{
    /// <summary>
    /// LevelsComponent. Used to configure levels that you want to include in the released game.
    /// </summary>
    [Component("Game Definition/Levels")]
    [KeepInHeadlessMode(true)]
    public class LevelsComponent : Component, IFastAccess
    {
        private static Dictionary<FastTokenKey, int> fastTokenMap;

        /// <summary>
        /// Gets or sets the levels.
        /// </summary>
        /// <value>The levels.</value>
        [FileName("Level", "*.level")]
        public List<string> Levels { get; set; }

        /// <summary>
        /// Gets the name of the level.
        /// </summary>
        /// <param name="i">The i.</param>
        /// <returns>System.String.</returns>
        public string GetLevelName(int i)
        {
            // Throws if Levels is null, since the constructor leaves it unset, or if i is out of
            // range. For example, "Levels/Town.level" gives "Town".
            return Path.GetFileNameWithoutExtension(Levels[i]);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LevelsComponent"/> class.
        /// </summary>
        public LevelsComponent()
        {
        }

        /// <summary>
        /// Level 0 means the token is one of this class's own members; higher levels are forwarded
        /// to the base one step down.
        /// </summary>
        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level != 0)
                base.SetFastValue(token, level - 1, value);
            else switch (token)
                {
                    default: throw new FastAccessException(token);
                    case ((int)__Tok.M0_TO.Levels): this.Levels = (List<string>)value; break;
                }
        }
        /// <summary>
        /// Unknown tokens at this level throw instead of returning null.
        /// </summary>
        object IFastAccess.GetFastValue(int token, int level)
        {
            return level != 0 ? base.GetFastValue(token, level - 1) : (object)(token switch
            {
                ((int)__Tok.M0_TO.Levels) => Levels,
                _ => throw new FastAccessException(token),
            });
        }

        /// <summary>
        /// Locks on the type so the single-entry map is built only once. Lookups miss to the base
        /// with level+1, and a hit packs level into bits 24 and up.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static new int GetFastToken(FastTokenKey fastTokenKey, int level)
        {
            if (fastTokenMap == null)
            {
                Dictionary<FastTokenKey, int> mp0 = new Dictionary<FastTokenKey, int>(1);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.LevelsComponent", "Levels")] = ((int)__Tok.M0_TO.Levels);

                fastTokenMap = mp0;
            }

            if (!fastTokenMap.TryGetValue(fastTokenKey, out var fastToken))
                fastToken = GetFastToken2(fastTokenKey, level + 1);
            else
                fastToken |= (level << 24);
            return fastToken;
        }


        /// <summary>
        /// The tokens of this class's own fast-access members, in the order its map lists them.
        /// </summary>
        static class __Tok
        {
            internal enum M0_TO
            {
                Levels = 1
            }
        }
    }
}
