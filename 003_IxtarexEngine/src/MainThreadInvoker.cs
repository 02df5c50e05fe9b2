/*
 * A ThreadInvoker whose target is the game application's thread, read from
 * GameApplication.Instance when constructed.
 */
using System.Diagnostics.CodeAnalysis;

namespace Ixtarex.Engine
{
	[SuppressMessage("Ixtarex.Maintainability", "CA1053:StaticHolderTypesShouldNotHaveConstructors")]
	public class MainThreadInvoker : ThreadInvoker
	{
		public MainThreadInvoker() : base(GameApplication.Instance.GameApplicationThread)
		{
		}
	}
}
