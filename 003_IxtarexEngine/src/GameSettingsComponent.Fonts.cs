using System.Collections.Generic;

namespace Ixtarex.Engine
{
    public partial class GameSettingsComponent
    {
        /// <summary>
        /// Language code → (virtual font name → real font name) for localized text.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> FontLanguageMappings { get; set; } = new Dictionary<string, Dictionary<string, string>>();
    }
}
