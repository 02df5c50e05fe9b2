// Stand-in for the AOT host's marker on managed methods that native code calls back: it names
// the delegate type the method is called through. It only marks; nothing reads it here.
using System;

namespace MonoTouch
{
	[AttributeUsage(AttributeTargets.Method)]
	public class MonoPInvokeCallbackAttribute : Attribute
	{
		public MonoPInvokeCallbackAttribute(Type delegateType)
		{
			DelegateType = delegateType;
		}

		public Type DelegateType { get; private set; }
	}
}
