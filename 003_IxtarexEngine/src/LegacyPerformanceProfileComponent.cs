using System;
using System.Collections.Generic;
using System.Linq;

using Ixtarex.Util;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Adjusts settings based on which device generation the game is running on.
    /// </summary>
    [KeepInHeadlessMode(true)]
    public class LegacyPerformanceProfileComponent : PerformanceOptionApplierComponent
    {
        /// <summary>
        /// Parsed case-insensitively from the top-level names in the profile file; order matters
        /// because None must stay the default value.
        /// </summary>
        public enum Generation
        {
            /// <summary>
            /// DEPRECATED
            /// Defined for script compatibility. Must remain first enum element.
            /// To be selected must be used "scene" or "buildings" levels
            /// </summary>
            None,
            /// <summary>
            /// used for "minimal" scene/buildings levels
            /// </summary>
            Minimal,
            /// <summary>
            /// DEPRECATED
            /// First generation device.
            /// </summary>
            Generation1,
            /// <summary>
            /// DEPRECATED
            /// used for "low" scene/buildings levels
            /// </summary>
            Generation2,
            /// <summary>
            /// DEPRECATED
            /// used for "medium" scene/buildings levels
            /// </summary>
            Generation2_5,
            /// <summary>
            /// used for "high" scene/buildings levels
            /// </summary>
            Generation3,
            /// <summary>
            /// DEPRECATED
            /// used for "extra high"
            /// </summary>
            Generation4,
            /// <summary>
            /// DEPRECATED
            /// used for "extra high"
            /// </summary>
            Generation4_5,
            /// <summary>
            /// DEPRECATED
            /// used for "extra high"
            /// </summary>
            Generation5,
            /// <summary>
            /// DEPRECATED
            /// used for "extra high"
            /// </summary>
            Generation5_5,
            /// <summary>
            /// DEPRECATED
            /// Sixth generation of iDevices and beyond.
            /// </summary>
            Generation6,
            /// <summary>
            /// used for "extra high" (WP8 version)
            /// </summary>
            WP8_Medium,
            /// <summary>
            /// DEPRECATED
            /// used for "extra high" (WP8 version)
            /// </summary>
            WP8_High,
            /// <summary>
            /// used for "extra high" (WP8 optimized version)
            /// </summary>
            WP8_High_Opt,
            /// <summary>
            /// used for "extra high" (Linux version)
            /// </summary>
            LinuxTS,
            /// <summary>
            /// used for "extra high" (Linux version)
            /// </summary>
            LinuxGS,
        }

        protected const Generation DefaultGeneration = Generation.Generation6;

        [FileName("All", "*.json")]
        public string PerformanceProfileJson { get; set; } = "PerformanceProfiles.json";

        private Generation currentGeneration;
        public Generation CurrentGeneration
        {
            get {
                return currentGeneration;
            }
            // Setting the generation immediately applies its profile.
            protected set
            {
                currentGeneration = value;
                OnGenerationSet();
            }
        }

        /// <summary>
        /// This stores all the PerformanceProfile information for each generation.
        /// </summary>
        private System.Collections.Generic.Dictionary<Generation, Dictionary<String, Object>> generations =
            new System.Collections.Generic.Dictionary<Generation, Dictionary<String, Object>>();
        private Dictionary<String, Object> currentPerformanceProfile;

        protected override void OnCreate()
        {
            base.OnCreate();

            LoadPerformanceProfile(PerformanceProfileJson);
            SelectPerformanceProfile();
        }

        #region Load
        protected void LoadPerformanceProfile(string jsonFile)
        {
            // It loads from json
            if (!GlfStream.Exists(jsonFile))
            {
                return;
            }

            Newtonsoft.Json.Linq.JToken jsonData = FileUtils.LoadJsonFromFile(jsonFile);

            var globalPerformanceOptions = new Dictionary<string, object>();

            //  Loop through all generations
            foreach (Newtonsoft.Json.Linq.JProperty jsonItem in jsonData.OfType<Newtonsoft.Json.Linq.JProperty>())
            {
                Generation generation;
                Dictionary<string, object> performanceOptions;
                if (Enum.TryParse(jsonItem.Name, true, out generation))
                {
                    performanceOptions = new Dictionary<string, object>();
                    generations[generation] = performanceOptions;
                }
                else
                {
                    performanceOptions = globalPerformanceOptions;
                }
                //  Loop through all settings in category
                foreach (Newtonsoft.Json.Linq.JProperty jsonSubItem in jsonItem.Value.OfType<Newtonsoft.Json.Linq.JProperty>())
                {
                    performanceOptions[jsonSubItem.Name] = jsonSubItem.Value.ToObject<object>();
                }
            }

            // Shared settings fill only keys a generation does not set itself, so per-generation
            // values win.
            foreach (var generationSettings in generations.Values)
            {
                foreach (var globalSetting in globalPerformanceOptions)
                {
                    if (!generationSettings.ContainsKey(globalSetting.Key))
                        generationSettings[globalSetting.Key] = globalSetting.Value;
                }
            }
        }

        protected virtual void SelectPerformanceProfile()
        {
            var selectedProfile = Generation.Generation6;
            // Platforms not listed keep Generation6.
            switch (PlatformInfo.CurrentPlatform)
            {
                case PlatformInfo.PlatformType.Win32:
                    selectedProfile = Generation.Generation6;
                    break;
                case PlatformInfo.PlatformType.iOS:
                    selectedProfile = SelectPerformanceProfileiOS();
                    break;
                case PlatformInfo.PlatformType.Android:
                    selectedProfile = SelectPerformanceProfileAndroid();
                    break;
            }

            CurrentGeneration = selectedProfile;
        }

        protected Generation SelectPerformanceProfileiOS()
        {
            var physicalMemory = PlatformInfo.PhysicalMemory;
            var deviceName = PlatformInfo.DeviceName;

            // 512 MB or less gives Generation3; up to 1 GB is split by model substring; more
            // memory gives Generation6.
            if (physicalMemory <= 512 * 1024 * 1024)
            {
                return Generation.Generation3;
            }
            if (physicalMemory <= 1024 * 1024 * 1024)
            {
                if (deviceName.Contains("iPad3,1") || deviceName.Contains("iPad3,2") || deviceName.Contains("iPad3,3"))
                {
                    return Generation.Generation4;
                }
                else if (deviceName.Contains("iPad3,4") || deviceName.Contains("iPad3,5") || deviceName.Contains("iPad3,6") || deviceName.Contains("iPhone5,1") || deviceName.Contains("iPhone5,2"))
                {
                    return Generation.Generation4_5;
                }
                else
                {
                    return Generation.Generation5;
                }
            }
            return Generation.Generation6;
        }

        protected Generation SelectPerformanceProfileAndroid()
        {
            var physicalMemory = PlatformInfo.PhysicalMemory;
            var deviceName = PlatformInfo.DeviceName;

            // Android always yields None, which applies no profile.
            return Generation.None;
        }
        #endregion

        protected void OnGenerationSet()
        {
            currentPerformanceProfile = null;

            // None clears the profile and applies nothing.
            if (CurrentGeneration == Generation.None)
            {
                return;
            }

            if (generations != null)
            {
                generations.TryGetValue(CurrentGeneration, out currentPerformanceProfile);
                // A generation missing from the file falls back to Generation6; the field is
                // written directly so OnGenerationSet does not run again.
                if (currentPerformanceProfile == null)
                {
                    //default generation
                    currentGeneration = Generation.Generation6;
                    generations.TryGetValue(CurrentGeneration, out currentPerformanceProfile);
                }
            }
            ApplyPerformanceProfile(currentPerformanceProfile);
         }

        protected void ApplyPerformanceProfile(Dictionary<string, object> currentPerformanceProfile)
        {
            // Null happens when the file is absent or lacks both the generation and the fallback.
            if (currentPerformanceProfile == null)
                return;
            foreach (var kvp in currentPerformanceProfile)
            {
                ApplyPerformanceOption(kvp.Key, kvp.Value);
            }
        }
    }
}
