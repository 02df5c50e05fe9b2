/*
 * Describes a chat participant and writes it as the JSON object that ToString returns in compact
 * form.
 */
using Ixtarex.Logs;
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
 
namespace Ixtarex.OnlinePlatform
{
    public class ChatUser : ICustomProperties
    {
        [JsonProperty(PropertyName = "credential")]
        public Credential Credential { get; set; }
 
        [JsonProperty(PropertyName = "nickname")]
        public string Nickname { get; set; }
 
        [JsonProperty(PropertyName = "avatar")]
        public string AvatarUrl { get; set; }
 
        public CustomProperties CustomProperties { get; protected set; } = new CustomProperties();
 
        public ChatUser() { }
 
        /// <summary>
        /// Credential is left out of the JSON. The nickname is always written, and the avatar only
        /// when it is non-empty.
        /// </summary>
        public JObject ToJson()
        {
            var chatUser = new JObject();
            chatUser.Add("nickname", Nickname);
            if (!string.IsNullOrEmpty(AvatarUrl))
            {
            chatUser.Add("avatar", AvatarUrl);
            }
            foreach (var customProperty in CustomProperties)
            {
                // Custom keys are written with a leading underscore, so "level" becomes "_level"
                // and "_rank" stays as it is. If both "x" and "_x" exist, JObject.Add throws on
                // the duplicate key.
                if (customProperty.Key.StartsWith("_")) { chatUser.Add(customProperty.Key, JToken.FromObject(customProperty.Value)); }
                else { chatUser.Add($"_{customProperty.Key}", JToken.FromObject(customProperty.Value)); }
            }
            return chatUser;
        }
 
        public override string ToString()
        {
            return ToJson().ToCompactString();
        }
    }
 
}
