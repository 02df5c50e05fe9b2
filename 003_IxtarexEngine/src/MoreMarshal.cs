using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	/// <summary>
	/// ANSI strings that cross to and from the native engine, on the native heap.
	/// </summary>
	public static class MoreMarshal
	{
		/// <summary>
		/// A managed copy of the native string; null for a null pointer.
		/// </summary>
		public static string NativeStringToString(IntPtr ptr)
		{
			return Marshal.PtrToStringAnsi(ptr);
		}

		/// <summary>
		/// A native copy of the string, freed with DestroyNativeString (by native code with free).
		/// </summary>
		public static IntPtr CreateNativeString(string value)
		{
			return value == null ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(value);
		}

		public static void DestroyNativeString(IntPtr ptr)
		{
			if(ptr != IntPtr.Zero)
				Marshal.FreeHGlobal(ptr);
		}
	}
}
