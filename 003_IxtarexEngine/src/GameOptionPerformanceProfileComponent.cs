/*
 * Reads game options from a JSON asset into the game-option manager when the manager is not yet
 * initialized. It then reads the int, float, boolean and string options back out by index and
 * passes each name and value to the inherited ApplyPerformanceOption. OnCreate drives the whole
 * flow. On Linux, or when no options file is found, nothing is applied. Option names and string
 * values come back as native strings, which are copied into managed strings and then destroyed.
 */
using System;
using System.Collections.Generic;
using Ixtarex.Aspects;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Applies performance settings based on stored game options
    /// </summary>
    [Component("Game Definition/GameOption Perf Profile", false)]
    [KeepInHeadlessMode(true)]
    public class GameOptionPerformanceProfileComponent : PerformanceOptionApplierComponent
    {
        /// <summary>
        /// The getter returns the same fixed asset name every time, and there is no setter.
        /// OnCreate checks the name for emptiness and existence before reading the asset.
        /// </summary>
        [FileName("All", "*.json")]
        public string GameOptionsDefaultJson
        {
            get
            {
                return "GameOptions_android.json";
            }
        }

        protected override void OnCreate()
        {
            base.OnCreate();

            // Returning here skips both initialization and ApplyGameOptions, so on Linux no option
            // reaches the performance settings.
            if (PlatformInfo.CurrentPlatform == PlatformInfo.PlatformType.Linux)
                return;

            if (!GameOptionManager.IsGameOptionInitialized())
            {
                string gameOptions;
                // The file is read only while the manager is uninitialized. If the name is empty
                // or the asset is missing, the method returns before ApplyGameOptions, so nothing
                // is applied.
                if (!String.IsNullOrEmpty(GameOptionsDefaultJson) && GlfStream.Exists(GameOptionsDefaultJson))
                    gameOptions = AssetStream.ReadAllText(GameOptionsDefaultJson, false);
                else
                    return; // no game options exist
                // The ?. operator yields a null game ID when this object has no
                // GameDefinitionComponent, and that null is passed on unchanged.
                string gameID = GetComponent<GameDefinitionComponent>()?.ClientID;
                GameOptionManager.InitializeGameOption(gameOptions, gameID);
            }

            // Runs both when the manager was initialized just above and when it was already
            // initialized before.
            ApplyGameOptions();
        }
        private void ApplyGameOptions()
        {
            // Keyed by option name. A name that appears in more than one type list keeps the value
            // from the last list that stores it, in the order int, float, boolean, string.
            var gameOptionSetting = new Dictionary<string, object>();
            // int options
            int intOptionsCount = GameOptionManager.GetIntOptionsCount();
            for(int i = 0; i < intOptionsCount; i++)
            {
                var intOptionName = GameOptionManager.GetIntOptionName(i);
                // The name is copied into a managed string before the native string is destroyed
                // below, so the lookup and the dictionary key use the copy.
                var key = MoreMarshal.NativeStringToString(intOptionName);
                gameOptionSetting[key] =  GameOptionManager.GetOptionInt(key);
                MoreMarshal.DestroyNativeString(intOptionName);
            }

            // float options
            int FloatOptionsCount = GameOptionManager.GetFloatOptionsCount();
            for(int i = 0; i < FloatOptionsCount; i++)
            {
                var FloatOptionName = GameOptionManager.GetFloatOptionName(i);
                var key = MoreMarshal.NativeStringToString(FloatOptionName);
                gameOptionSetting[key] =  GameOptionManager.GetOptionFloat(key);
                MoreMarshal.DestroyNativeString(FloatOptionName);
            }

            // boolean options
            int booleanOptionsCount = GameOptionManager.GetBooleanOptionsCount();
            for(int i = 0; i < booleanOptionsCount; i++)
            {
                var booleanOptionName = GameOptionManager.GetBooleanOptionName(i);
                var key = MoreMarshal.NativeStringToString(booleanOptionName);
                gameOptionSetting[key] =  GameOptionManager.GetOptionBoolean(key);
                MoreMarshal.DestroyNativeString(booleanOptionName);
            }

            // string options 
            int stringOptionsCount = GameOptionManager.GetStringOptionsCount();
            for(int i = 0; i < stringOptionsCount; i++)
            {
                var stringOptionName = GameOptionManager.GetStringOptionName(i);
                var key = MoreMarshal.NativeStringToString(stringOptionName);
                var value = GameOptionManager.GetOptionString(key);
                var optionValue = MoreMarshal.NativeStringToString(value);
                // Contains is a substring test, so any value that includes the marker is left out,
                // not only one equal to it. An earlier int, float or boolean value stored under
                // that name then stays in the dictionary.
                if(!optionValue.Contains(GameOptionsDefaultStringValue))
                    gameOptionSetting[key] = optionValue;

                // Both the value and the name are native strings, and each is destroyed after it
                // has been converted.
                MoreMarshal.DestroyNativeString(value);
                MoreMarshal.DestroyNativeString(stringOptionName);
            }

            foreach(var kvp in gameOptionSetting)
            {
                // ApplyPerformanceOption throws ArgumentException for a name it does not
                // recognize, which ends this loop and leaves the remaining options unapplied.
                ApplyPerformanceOption(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Marker for an unset string option. Changing it changes which string values
        /// ApplyGameOptions skips.
        /// </summary>
        public string GameOptionsDefaultStringValue { get; set; } = "GAMEOPTION_NONE";
    }
}
