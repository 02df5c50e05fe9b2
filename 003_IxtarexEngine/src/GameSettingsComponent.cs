using System.Collections.Generic;

namespace Ixtarex.Engine
{
	/// <summary>
	/// The game's settings: for each language code, the fonts that stand for the menus' virtual
	/// fonts (virtual font name to font name).
	/// </summary>
	[Component("Settings/GameSettingsComponent")]
	[KeepInHeadlessMode]
	public class GameSettingsComponent : AbstractSettingsComponent
	{
		public Dictionary<string, Dictionary<string, string>> FontLanguageMappings { get; set; } = new Dictionary<string, Dictionary<string, string>>();
	}
}
