/*
 * Handles fast-access reads and writes keyed by integer tokens whose nonzero top byte carries a
 * nesting level, and turns token keys into tokens through a static map created on first use. Get
 * and Set strip the level byte and recurse once with the level minus one; the stripped call stores
 * nothing and reads null.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
	public class AntiCheatComponent : AntiCheatManagerComponent, IFastAccess
	{
		private static Dictionary<FastTokenKey, int> typeTokenMap;

		public AntiCheatComponent()
		{
		}

		void IFastAccess.SetFastValue(int token, int level, object value)
		{
			// E.g. token 0x02000010 gives l = 2 and recurses with 0x10 and level 1, which then
			// takes the else branch.
			if ((token & 0xff000000) != 0)
			{
				int l = (token >> 24) & 0xff;
				((IFastAccess)this).SetFastValue(token & 0x00ffffff, l - 1, value);
			}
			else
			{
				int tok = token;
				// Use tok here to avoid CppCodeGen whining about not being reachable.
			}

		}

		object IFastAccess.GetFastValue(int token, int level)
		{
			if ((token & 0xff000000) != 0)
			{
				int l = (token >> 24) & 0xff;
				return ((IFastAccess)this).GetFastValue(token & 0x00ffffff, l - 1);
			}
			else
			{
				int tok = token;
				// Use tok here to avoid CppCodeGen whining about not being reachable.
				return null;
			}
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		protected static int FindNestedToken(FastTokenKey fastTokenKey, int level)
		{
			if (typeTokenMap == null)
			{
				typeTokenMap = new Dictionary<FastTokenKey, int>(0);
			}
			int result;
			if (!typeTokenMap.TryGetValue(fastTokenKey, out result))
			{
				result = GetFastAccessToken(fastTokenKey, level + 1);
			}
			else
			{
				// A stored token 0x10 found at level 3 comes back as 0x03000010; a miss goes to
				// GetFastAccessToken with level + 1 instead.
				result |= (level << 24);
			}
			return result;
		}
    }
}
