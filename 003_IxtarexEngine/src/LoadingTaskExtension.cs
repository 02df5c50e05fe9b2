/*
 * Passes a loading task to GameSynchronizationContext.Join, adding a callback that consumes glitch
 * tasks with 0.033 only when the application allows it.
 */
using System.Threading.Tasks;

namespace Ixtarex.Engine {
public static class LoadingTaskExtension {
	public static void WaitLoading(this Task task) {
		try {
			if (GameApplication.Instance.CanConsumeGlitchTasks()) {
				GameSynchronizationContext.Join(task, () => { GameApplication.Instance.ConsumeGlitchTasks(0.033); });
			} else {
				GameSynchronizationContext.Join(task, null);
			}
		} finally {
		}
	}
}
}
