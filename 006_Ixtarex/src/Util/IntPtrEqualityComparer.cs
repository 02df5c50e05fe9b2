using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Util
{
	public class IntPtrEqualityComparer : IEqualityComparer<IntPtr>
	{
		public bool Equals(IntPtr x, IntPtr y)
		{
			return x == y;
		}

		public int GetHashCode(IntPtr obj)
		{
			return obj.GetHashCode();
		}
	}

	/// <summary>
	/// Provides utility methods that are somewhat missing from .NET/Mono APIs
	/// </summary>
	public static class MoreRuntime
	{
		/// <summary>
		/// The comparer holds no state, so this one shared instance can serve every dictionary or
		/// set.
		/// </summary>
		static public IntPtrEqualityComparer IntPtrEqualityComparer = new IntPtrEqualityComparer();
	}
}
