/*
 * Parses a JSON configuration string into a status value and a map of the remaining top-level
 * entries. The constructor takes the status from 'status', or from 'code' when 'status' is absent,
 * and removes that key. It then copies every other property into Services as its string form,
 * while Config keeps the parsed object without the removed key.
 */
using System;
using System.Collections.Generic;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;

namespace Ixtarex.OnlinePlatform
{
    public class Configuration
    {
        public enum ConfigStatus
        {
            None,
            Maintenance,
            MaintenanceBlock,
            MaintenanceNotice,
            Optional,
            OptionalWithWifi,
            Required,
            UpgradeRequired,
            UpgradeRequiredWithWifi,
            MandatoryUpdate
        }

        public Configuration(string eveConfig)
        {
            Config = Json.LoadObject(eveConfig);
            // Only one key is consumed: if both exist, 'code' stays in Config and so also ends up
            // in Services.
            if (Config.Property("status") != null)
            {
                Status = ParseStatus(Config["status"].ToString());
                Config.Remove("status");
            }
            else if (Config.Property("code") != null)
            {
                Status = ParseStatus(Config["code"].ToString());
                Config.Remove("code");
            }
            Services = new Dictionary<string, string>();
            foreach (var prop in Config)
            {
                // String values are stored without quotes; objects, arrays and numbers are stored
                // as JToken.ToString text, so a nested object becomes indented JSON.
                Services[prop.Key.ToString()] = prop.Value.ToString();
            }
        }


        public Dictionary<string, string> Services { get; private set; }
        /// <summary>
        /// Stays None when the config has neither key.
        /// </summary>
        public ConfigStatus Status { get; private set; }
        public JObject Config { get; }

        /// <summary>
        /// Matching is exact and case-sensitive, so 'Maintenance' or any unknown value throws
        /// FormatException out of the constructor.
        /// </summary>
        private ConfigStatus ParseStatus(string status)
        {
            switch (status)
            {
                case "none":
                    return ConfigStatus.None;
                case "maintenance":
                    return ConfigStatus.Maintenance;
                case "maintenance_block":
                    return ConfigStatus.MaintenanceBlock;
                case "maintenance_notice":
                    return ConfigStatus.MaintenanceNotice;
                case "optional":
                    return ConfigStatus.Optional;
                case "optional_with_wifi":
                    return ConfigStatus.OptionalWithWifi;
                case "required":
                    return ConfigStatus.Required;
                case "upgrade_required":
                    return ConfigStatus.UpgradeRequired;
                case "upgrade_required_with_wifi":
                    return ConfigStatus.UpgradeRequiredWithWifi;
                case "mandatory_update":
                    return ConfigStatus.MandatoryUpdate;

            }
            throw new FormatException(string.Format("Invalid status format : {0}", status));
        }
    }
}
