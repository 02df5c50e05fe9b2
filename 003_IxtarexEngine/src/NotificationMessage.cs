using System;
using Ixtarex.Engine;
using Ixtarex.OnlinePlatform;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Struct for different types of notifications. Contains the message as well as the optional custom data attached to the notifications.
    /// </summary>
    public struct NotificationMessage
    {
        /// <summary>
        /// The notification type.
        /// </summary>
        public NotificationType Type { get; }
        /// <summary>
        /// The notification visible message.
        /// </summary>
        [Obsolete("Use Message instead.")]
        public string Body { get { return Message; } }
        /// <summary>
        /// The notification visible message.
        /// </summary>
        public string Message { get; }
        /// <summary>
        /// The additional custom data attached to the notification, mostly used for IGP notifications, but can be configured to any flow of the application.
        /// </summary>
        [Obsolete("Use UserData instead.")]
        public string Data { get { return UserData; } }
        /// <summary>
        /// The additional custom data attached to the notification, mostly used for IGP notifications, but can be configured to any flow of the application.
        /// </summary>
        public string UserData { get; }
        /// <summary>
        /// This is true if the app was started using this notification.
        /// </summary>
        public bool WasAppLaunchedFromNotification { get; }
        /// <summary>
        /// Was the app in the background when it was delivered.
        /// </summary>
        public bool WasInBackground { get; }

        /// <summary>
        /// Contains the notification parameters if any where found in the additional custom data as JSON.
        /// In order to be recognised, the data should be a valid JSON object dictionary.
        /// </summary>
        public CustomProperties Params { get; private set; }

        /// <summary>
        /// Use this constructor in your plugin interop.
        /// </summary>
        /// <param name="type">The notification type.</param>
        /// <param name="body">The notification visible message.</param>
        /// <param name="wasAppLaunchedFromNotification">This is true if the app was started using this notification.</param>
        /// <param name="wasInBackground">Was the app in the background when it was delivered.</param>
        /// <param name="data">The additional custom data attached to the notification, mostly used for IGP notifications, but can be configured to any flow of the application.</param>
        public NotificationMessage(NotificationType type, string body, bool wasAppLaunchedFromNotification, bool wasInBackground, string data = null)
        {
            // A struct constructor must assign every auto-property before calling an instance
            // method. That is why Params is created before Extract runs, and the same holds in
            // each constructor.
            Type = type;
            Message = body;
            UserData = data;
            WasAppLaunchedFromNotification = wasAppLaunchedFromNotification;
            WasInBackground = wasInBackground;
            Params = new CustomProperties();
            Extract();
        }

        public NotificationMessage(NotificationComponent.Notification notif)
        {
            Type = notif.Type;
            Message = notif.Message;
            UserData = notif.UserData;
            WasAppLaunchedFromNotification = notif.WasAppLaunchedFromNotification;
            WasInBackground = notif.WasInBackground;
            Params = new CustomProperties();
            Extract();
        }

        public NotificationMessage(MarshalledNotification notif)
        {
            Type = notif.Type;
            Message = notif.Text;
            UserData = notif.UserData;
            WasAppLaunchedFromNotification = notif.WasAppLaunchedFromNotification;
            WasInBackground = notif.WasInBackground;
            Params = new CustomProperties();
            Extract();
        }

        /// <summary>
        /// Only for internal use.
        /// </summary>
        private void Extract()
        {
            // With no custom data, Params stays an empty collection and is never null.
            if (String.IsNullOrEmpty(UserData))
            {
                return;
            }

            // JSON that fails to parse is ignored and leaves Params empty. The notification is
            // still delivered with its raw UserData.
            try
            {
                // Parse JSON as Hierarchical
                var token = JToken.Parse(UserData);
                // Extract all parameters
                Extract(token, "");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only for internal use.
        /// </summary>
        /// <param name="token">The token to extract and parse.</param>
        private void Extract(JToken token, string name = "")
        {
            if (token == null)
            {
                return;
            }

            // Root-level keys get no leading dot. For example, {"a":{"b":[5,"x"]}} yields "a.b[0]"
            // = 5 and "a.b[1]" = "x".
            string separator = String.IsNullOrEmpty(name) ? "" : ".";

            // This catch is per token, so a value that fails conversion drops only that entry.
            // Siblings and entries already added are kept.
            try
            {
                // IF JObject, extract all the properties and children
                if (token is JObject)
                {
                    // A nested object passes its own path down unchanged. The property branch
                    // appends the key, so the dot is added only once per level.
                    foreach (var property in ((JObject)token).Properties()) Extract(property, name);
                }
                // IF JArray, extract all items with name
                else if (token is JArray)
                {
                    JArray arr = (JArray)token;
                    int i = 0;
                    // Array items are indexed from zero under the array's path. A top-level array
                    // gives names such as "[0]".
                    foreach (var item in arr) Extract(item, string.Format("{0}[{1}]", name, i++));
                }
                // IF JProperty, extract all the children
                else if (token is JProperty)
                {
                    JProperty property = (JProperty)token;
                    Extract(property.Value, string.Format("{0}{1}{2}", name, separator, property.Name));
                }
                // IF JValue, we found one suitable param
                else if (token is JValue)
                {
                    if (token.Type == JTokenType.String)
                    {
                        // AddOrReplace means a repeated path keeps the last value seen. This can
                        // happen when the JSON has duplicate keys.
                        Params.AddOrReplace(name, (string)token);
                    }
                    else if (token.Type == JTokenType.Integer)
                    {
                        // Integers are narrowed to int, so a value outside the int range fails the
                        // cast and is skipped.
                        Params.AddOrReplace(name, (int)token);
                    }
                    else if (token.Type == JTokenType.Float)
                    {
                        // Floats are narrowed to single precision, so extra digits are lost. For
                        // example, 0.1 is stored as about 0.1000000015.
                        Params.AddOrReplace(name, (float)token);
                    }
                    else if (token.Type == JTokenType.Date)
                    {
                        Params.AddOrReplace(name, (DateTime)token);
                    }
                    else if (token.Type == JTokenType.TimeSpan)
                    {
                        Params.AddOrReplace(name, (TimeSpan)token);
                    }
                    else if (token.Type == JTokenType.Null)
                    {
                        // A JSON null is stored under its name, so callers can tell "present but
                        // null" apart from "absent". Booleans and other token types are not stored
                        // at all.
                        Params.AddOrReplace(name, null);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only for internal use.
        /// </summary>
        public bool TryGetIgpCode(out string igpCode)
        {
            // On every false return, igpCode is left as the empty string.
            igpCode = "";
            if (UserData == null)
            {
                return false;
            }

            try
            {
                // Only a top-level "type" key is read. An empty string, an array or any other
                // invalid input throws here, and the method returns false.
                var prop = JObject.Parse(UserData).Property("type");
                if (prop == null)
                {
                    return false;
                }

                igpCode = (string)prop;
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }
    }
}
