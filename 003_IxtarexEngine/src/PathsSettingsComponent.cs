namespace Ixtarex.Engine
{
	/// <summary>
	/// Where the settings files are, relative to the data folder: the glue file that the game
	/// definition reads, and the configuration files the exporter writes.
	/// </summary>
	[Component("Settings/PathsSettingsComponent")]
	[KeepInHeadlessMode]
	public class PathsSettingsComponent : AbstractSettingsComponent
	{
		public static string GlueFilePath { get; set; } = "glue.json";

		public static string GlfMakeConfigFilePath { get; set; } = "Config/glfmake.json";

		public static string GlitchConfigFilePath { get; set; } = "Config/glitch.json";

		public static string EngineConfigFilePath { get; set; } = "Config/engine.json";

		public static string IosBundleDataPath { get; set; } = "Config/Info.plist";

		/// <summary>
		/// The billing answers the store reads in place of a real store.
		/// </summary>
		public string IapFakeBillingFilename { get; set; }
	}
}
