/*
 * Registers an empty settings component under the Settings menu.
 */
namespace Ixtarex.Engine
{
	[Component("Settings/GameIDSettingsComponent")]
	[KeepInHeadlessMode]
	public class GameIDSettingsComponent : AbstractSettingsComponent
	{
	}
}
