using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Ixtarex.Util
{
	/// <summary>
	///	A wrapper to make for simple "using {}" blocks for pinning objects in memory and acquiring their address.
	/// This addresses well the problem of converting a reference to an object and passing it to unmanaged code.
	/// 
	/// You use PinnedPointer inside a "using" block and the target object will be alived and pinned in memory
	/// during the pointer's lifetime.
	/// 
	/// CAUTION: The code should execute and finish working in a very small amount of time since pinning objects
	/// and making their addresses available to unmanaged code bypasses garbage collection which may lead to 
	/// memory leaks or dandling references.
	/// </summary>
	public class PinnedPointer : IDisposable
	{
		static List<PinnedPointer> pointers;
		GCHandle handle;

		static PinnedPointer()
		{
			pointers = new List<PinnedPointer>();
		}

		public PinnedPointer(object obj)
		{
			// Pinning throws ArgumentException for objects with non-blittable content.
			try
			{
				handle = GCHandle.Alloc(obj, GCHandleType.Pinned);
			}
			catch
			{
				GC.SuppressFinalize(this);
				throw;
			}
		}

		public static implicit operator IntPtr(PinnedPointer pinnedPointer)
		{
			// The address is valid only until Dispose frees the handle.
			return pinnedPointer.handle.AddrOfPinnedObject();
		}

		public void Dispose()
		{
			GC.SuppressFinalize(this);
			// A second Dispose throws, because the handle is already freed.
			this.handle.Free();
		}

		~PinnedPointer()
		{
			// Runs only when Dispose was skipped, since Dispose suppresses finalization. An
			// exception thrown on the finalizer thread ends the process.
			throw new InvalidOperationException("A 'PinnedPointer' was not disposed. Make sure you use 'PinnedPointer' only in 'using' blocks or that it is disposed in a 'finally' block as it MUST stay short lived.");
		}

		void CheckForLatentPointers()
		{
			if (pointers.Any())
			{
				throw new InvalidOperationException("One or more 'PinnedPointer' were not disposed. Make sure you use 'PinnedPointer' only in 'using' blocks or that it is disposed in a 'finally' block as they MUST stay short lived.");
			}
		}
	}
}
