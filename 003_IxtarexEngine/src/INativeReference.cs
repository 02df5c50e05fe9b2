using System;

namespace Ixtarex.Engine
{
	/// <summary>
	/// A managed object that stands for a native engine object; Self is its native handle, zero once disposed.
	/// </summary>
	public interface INativeReference
	{
		IntPtr Self { get; }
	}
}
