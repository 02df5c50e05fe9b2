/*
 * Registers a "LevelReplay" component that behaves exactly like ReplayComponent.
 */
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
	[KeepInHeadlessMode(true)]
	[Component("LevelReplay", true)]
	public class LevelReplayComponent : ReplayComponent
	{
	}
}
