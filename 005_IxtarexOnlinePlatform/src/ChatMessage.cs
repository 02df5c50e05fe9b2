/*
 * Holds one chat message mapped to and from JSON through a class-level converter, keeps a
 * CustomProperties bag beside the mapped fields, and gives messages a sort order.
 */
using System;
using Newtonsoft.Json;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// One message line of a chat stream: {"type":"message","id","msg","user","ts", "_custom"...}.
    /// Messages order by the time they were sent, then by id.
    /// </summary>
    [JsonConverter(typeof(ICustomPropertiesConverter))]
    public class ChatMessage : ICustomProperties, IComparable<ChatMessage>
    {
        public const string OriginalMessageJsonPropertyName = "_original_message";

        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "msg")]
        public string Message { get; set; }

        [JsonProperty(PropertyName = "user")]
        public ChatUser Sender { get; set; }

        [JsonProperty(PropertyName = "ts")]
        public DateTimeOffset DateSent { get; set; }

        [JsonIgnore]
        public bool IsHistorical { get; set; }

        public CustomProperties CustomProperties { get; } = new CustomProperties();

        public int CompareTo(ChatMessage other)
        {
            int result = DateSent.CompareTo(other.DateSent);
            // Ties on DateSent fall back to an ordinal id compare, so ids "B1" and "a1" order "B1"
            // first by character code; a null Id sorts before any string.
            return result != 0 ? result : string.CompareOrdinal(Id, other.Id);
        }
    }
}
