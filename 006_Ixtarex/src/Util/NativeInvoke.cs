/*
 * Runs an action through the handler installed by SetHandler, or directly on the calling thread if
 * no handler is set.
 */
using System;

namespace Ixtarex.Util
{
	public class NativeInvoke
	{
		static Action<System.Action> nativeInvokehandler;

		static public void SetHandler(Action<Action> invokeHandler)
		{
			nativeInvokehandler = invokeHandler;
		}

		static public void Invoke(Action action)
		{
			if (nativeInvokehandler != null)
			{
				nativeInvokehandler(action);
			}
			else
			{
				action();
			}
		}
	}
}
