/*
 * Adds an IBL proxy box on top of VolumeBoxComponent with no fast-access fields of its own: level
 * 0 reads return null and writes do nothing, while other levels pass to the base with the level
 * lowered by one.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
	[Component("Graphics/Lighting/IBL Proxy Box",true)]
	[KeepInHeadlessMode(false)]
	public class IBLProxyBoxComponent : VolumeBoxComponent, IFastAccess
	{
		void IFastAccess.SetFastValue(int token, int level, object value)
		{
			if (level != 0)
			{
				base.SetBaseFastValue(token, level - 1, value);
				return;
			}
			switch (token)
			{
			}
		}
		object IFastAccess.GetFastValue(int token, int level)
		{
			if (level != 0)
			{
				return base.GetBaseFastValue(token, level - 1);
			}
			switch (token)
			{
			}
			return null;
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		protected static int GetFastToken(FastTokenKey fastTokenKey, int level)
		{
			if (fastTokens == null)
			{
				fastTokens = new Dictionary<FastTokenKey, int>(0);
			}
			int value;
			if (!fastTokens.TryGetValue(fastTokenKey, out value))
			{
				// A miss defers to the base class with the level raised by one.
				return VolumeBoxComponent.GetFastToken(fastTokenKey, level + 1);
			}
			// A hit packs the level into bits 24 and up, e.g. value 5 at level 1 gives 5 | 1<<24 =
			// 16777221.
			return value | (level << 24);
		}
		private static Dictionary<FastTokenKey, int> fastTokens;
	}
}
