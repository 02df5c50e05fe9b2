using Newtonsoft.Json.Linq;
using Ixtarex.Util;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// Represents data needed to connect to a client managed by <see cref="ClientConnectionDataClaimer"/>.
    /// </summary>
    public struct ClientConnectionData
    {
        /// <summary>
        /// Credential to login with
        /// </summary>
        public Credential Credential;

        /// <summary>
        /// Name of the slot that server this client got claimed from.
        /// </summary>
        public string Slot;

        /// <summary>
        /// Room on the aforementioned server slot this client got claimed from.
        /// </summary>
        public string RoomId;

        /// <summary>
        /// If provided (non-empty) the client should attempt to migrate to this slot via the Take Over enpoint.
        /// </summary>
        public Credential FedId;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientConnectionData"/> struct.
        /// </summary>
        /// <param name="data">Serialized ClientConnectionData.</param>
        public ClientConnectionData(string data)
            : this((JToken)Json.LoadObject(data))
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="ClientConnectionData"/> struct.
        /// </summary>
        /// <param name="json">JSON data for ClientConnectionData.</param>
        public ClientConnectionData(JToken json)
        {
            // A missing key becomes an empty string before conversion, so a partial JSON object
            // still loads.
            Credential = (Credential)json.SafeGetString("credential", "");
            Slot = json.SafeGetString("slot", "");
            RoomId = json.SafeGetString("room_id", "");
            // Only the fed_id string is stored. ToJObject writes back just FedId.Username, so the
            // credential type is always rebuilt here as fed_id.
            FedId = new Credential(CredentialType.fed_id, json.SafeGetString("fed_id", ""));
        }
        /// <summary>
        /// Converts this instance to a JSON structure that can be deserialized by the constructor taking JToken.
        /// </summary>
        /// <returns>JSON struct containing the data in this instance.</returns>
        public JObject ToJObject()
        {
            // Keys must match the ones read by the JToken constructor, so that ToString output can
            // be fed back into the string constructor.
            return new JObject
            {
                ["credential"] = Credential.ToString(),
                ["slot"] = Slot,
                ["room_id"] = RoomId,
                ["fed_id"] = FedId.Username
            };
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return Json.ToCompactString(ToJObject());
        }
    }
}
