namespace Ixtarex.Engine
{
	/// <summary>
	/// The game's settings (the font mappings are in GameSettingsComponent.Fonts.cs).
	/// </summary>
	[Component("Settings/GameSettingsComponent")]
	[KeepInHeadlessMode]
	public partial class GameSettingsComponent : AbstractSettingsComponent
	{
	}
}
