using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Collections.Generic;
using Ixtarex.OnlinePlatform;
using System.Threading;
using System.Globalization;
using Ixtarex.Util;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// OnlinePlatform Messaging service manager
    /// </summary>
    public class Messaging
    {
        private Session session;
        private string transport;

        /// <summary>
        /// Provides Messaging services.
        /// Normally not used directly.
        /// The OnlinePlatform <see cref="Session"/>'s <see cref="Session.Messaging"/> Field should be used instead.
        /// </summary>
        /// <param name="session">OnlinePlatform <see cref="Session"/> to use for requests.</param>
        /// <param name="transport">By default we use 'inbox'. 'gift' can be used if you need to query gift messages only.</param>
        public Messaging(Session session, string transport = "inbox")
        {
            this.session = session;
            this.transport = transport;
        }

        /// <summary>
        /// Retrieves the messages of the current transport.
        /// </summary>
        /// <param name="ct">Cancellation token for the request.</param>
        /// <param name="delete">Whether the retrieved messages get deleted on the server.</param>
        /// <returns>The retrieved messages.</returns>
        public async Task<MessageList> RetrieveMessages(CancellationToken ct, bool delete = false)
        {
            // The request is disposed once the response is parsed, so it cannot be reused by the
            // caller.
            using (var request = MessagingApi.GetRetrieveRequest(session, transport, delete))
            {
                var response = await session.JsonRequest(request, ct);
                // A response that is not a JSON array becomes null, and MessageList turns that
                // into an empty list rather than failing.
                return new MessageList(response.Token as JArray);
            }
        }

        /// <summary>
        /// Deletes messages of the current transport.
        /// </summary>
        /// <param name="ct">Cancellation token for the request.</param>
        /// <param name="toDelete">Ids of the messages to delete.</param>
        public async Task DeleteMessages(CancellationToken ct, IEnumerable<string> toDelete = null)
        {
            // A null toDelete is passed through unchanged, and the request builder decides what it
            // means.
            using (var request = MessagingApi.GetDeleteRequest(session, transport, toDelete))
            {
                await session.JsonRequest(request, ct);
            }
        }

        /// <summary>
        /// Posts a message to the given recipient on the current transport.
        /// </summary>
        /// <param name="credential">Recipient of the message.</param>
        /// <param name="message">Body of the message.</param>
        /// <param name="alertKairos">Whether an alert is sent.</param>
        /// <param name="isGift">Whether the message is a gift.</param>
        /// <param name="secured">Whether the message is secured.</param>
        /// <param name="delay">Delay before the message gets delivered.</param>
        /// <param name="attachment">Optional attachment.</param>
        /// <param name="label">Optional label.</param>
        /// <param name="replaceMatchingLabel">Whether a message with a matching label gets replaced.</param>
        /// <param name="rateLimitCount">Optional rate limit count.</param>
        /// <param name="rollover">Rollover flag of the request.</param>
        /// <param name="customArgs">Additional request arguments.</param>
        /// <param name="ct">Cancellation token for the request.</param>
        public async Task PostMessage(Credential credential, string message, bool alertKairos = false, bool isGift = false, bool secured = true, TimeSpan delay = default(TimeSpan), string attachment = null, string label = null, bool replaceMatchingLabel = false, int? rateLimitCount = null, bool rollover = false, Dictionary<string, string> customArgs = null, CancellationToken ct = default(CancellationToken))
        {
            // This goes through Federation.SendRequest rather than JsonRequest, so no response
            // body is parsed.
            using (var request = MessagingApi.GetPostMessageRequest(session, credential, transport, message, alertKairos, isGift, secured, delay, attachment, label, replaceMatchingLabel, rateLimitCount, rollover, customArgs))
            {
                await session.Federation.SendRequest(request, ct);
            }
        }

        /// <summary>
        /// Registers a device endpoint on the current transport.
        /// </summary>
        /// <param name="endpoint">The device endpoint.</param>
        /// <param name="ct">Cancellation token for the request.</param>
        /// <returns>Whether the registration succeeded.</returns>
        public async Task<bool> RegisterDevice(string endpoint, CancellationToken ct)
        {
            using (var request = MessagingApi.GetRegisterDeviceRequest(session, transport, endpoint))
            {
                // Success is read only from the status code. The response body is not inspected.
                var response = await session.Federation.SendRequest(request, ct);
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// A Collection of messages fetched by <see cref="Messaging.RetrieveMessages(CancellationToken, bool)"/>
        /// </summary>
        public class MessageList
        {
            /// <summary>
            /// List of <see cref="MessageData"/> fetched by <see cref="Messaging.RetrieveMessages(CancellationToken, bool)"/>
            /// </summary>
            public List<MessageData> Messages { get; } = new List<MessageData>();

            /// <summary>
            /// The number of messages in the <see cref="MessageList"></see>.
            /// </summary>
            public int Count => Messages.Count;

            /// <summary>
            /// Empty MessageList.
            /// </summary>
            public MessageList()
            {
            }

            /// <summary>
            /// Parses a JSON array of <see cref="MessageData"/>s into a MessageList.
            /// Json is normally provided by the Message.
            /// </summary>
            /// <param name="inMessages">An array of json messages such as those provided by <see cref="MessagingApi.GetRetrieveRequest(Session, string, bool)"/>.</param>
            public MessageList(JArray inMessages)
            {
                // A null array yields an empty list, with Count 0.
                if (inMessages == null)
                {
                    return;
                }
                foreach (var message in inMessages)
                {
                    // Each entry is guarded on its own. One malformed entry is logged and skipped
                    // while the rest are still added.
                    try
                    {
                        // Only an exact "gift" type takes the gift path. A missing or different
                        // type is read as a plain message.
                        if (message["type"]?.ToString() == "gift")
                        {
                            Messages.Add(new GiftData(message as JObject));
                        }
                        else
                        {
                            Messages.Add(new MessageData(message as JObject, false));
                        }
                    }
                    catch (Exception e)
                    {
                        Logs.Log.Error($"Corrupted Gift: {message?.ToString()}", null, null, e);
                    }
                }
            }
        }

        /// <summary>
        /// A message received by <see cref="Messaging"/> service
        /// </summary>
        public class MessageData
        {
            /// <summary>
            /// Body of the message.
            /// </summary>
            public string Message { get; protected set; }

            /// <summary>
            /// Identifier of the message.
            /// </summary>
            public string Id { get; private set; }


            /// <summary>
            /// Attachment of the message, if any.
            /// </summary>
            public string Attachment { get; private set; }

            /// <summary>
            /// UTC Timestamp when the message was sent by player and received in our backend
            /// </summary>
            public DateTime CreationDate { get; private set; }

            /// <summary>
            /// Additional Data used by Messsaging Plugins
            /// </summary>
            public JObject AdditionalData { get; private set; }

            /// <summary>
            /// The FedId of the message originator.
            /// </summary>
            public string From { get; private set; }

            /// <summary>
            /// Whether the message is a gift.
            /// </summary>
            public bool IsGift { get; private set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="MessageData"/> class from JSON.
            /// </summary>
            /// <param name="message">A json message deserialized from the structure returned by <see cref="MessagingApi.GetRetrieveRequest(Session, string, bool)"/>.</param>
            /// <param name="isGift">Whether the message is a gift.</param>
            public MessageData(JObject message, bool isGift = false)
            {
                IsGift = isGift;
                // Optional fields use ?. and stay null when absent.
                Id = message["id"]?.ToString();

                Message = message["body"]?.ToString();

                From = message["from"]?.ToString();

                Attachment = message["attachment"]?.ToString();

                // "created" is required. Without it this line throws, and MessageList catches the
                // throw and drops the entry.
                var created = message["created"].ToString();
                // Parsed in the invariant culture, so the result does not depend on the machine.
                CreationDate = DateTime.Parse(created, CultureInfo.InvariantCulture);

                // The whole source object is kept by reference, including the fields already
                // copied above.
                AdditionalData = message;
            }
        }

        /// <summary>
        /// A gift message received by <see cref="Messaging"/> service
        /// </summary>
        public class GiftData : MessageData
        {
            /// <summary>
            /// The storage item name and quantity associated with this gift.
            /// </summary>
            public IReadOnlyList<Gift> Gifts => giftData;

            /// <summary>
            /// Kind of Gift, could any characters but white space as this can be defined by marketing folks.
            /// </summary>
            public string GiftType { get; private set; }

            private List<Gift> giftData = new List<Gift>();

            /// <summary>
            /// Initializes a new instance of the <see cref="GiftData"/> class from JSON.
            /// </summary>
            /// <param name="message">A json gift message.</param>
            public GiftData(JObject message)
                : base(message, true)
            {
                // GiftType can be null when gift_type is absent.
                GiftType = message["gift_type"]?.ToString();
                // A gift body is itself a JSON string. It is parsed here, and Message is then
                // narrowed to its inner "message" field.
                JObject body = Json.LoadObject(Message);
                Message = body["message"]?.ToString();
                // Gifts are read from the same parsed body, so this has to run after line 321.
                ReadGifts(body);
            }

            /// <summary>
            /// Whether any of the gifts is a reset gift.
            /// </summary>
            public bool IsResetGift
            {
                get
                {
                    // giftData is always initialized, so Gifts is never null here and the check
                    // only guards the property.
                    if (Gifts != null)
                    {
                        foreach (var gift in Gifts)
                        {
                            if (gift.IsResetGift)
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                }
            }

            private void ReadGifts(JObject body)
            {
                // A missing or non-array "gifts" leaves the list empty.
                var gifts = body["gifts"] as JArray;
                if (gifts != null)
                {
                    foreach (var gift in gifts)
                    {
                        string name = gift["name"]?.ToString();
                        string value = gift["value"]?.ToString();
                        int quantity;
                        // Entries without a name or value, or whose value is not an
                        // invariant-culture integer, are dropped silently. For example "5" gives
                        // 5, " -2 " gives -2, and "1,000" is skipped.
                        if (name != null && value != null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out quantity))
                        {
                            giftData.Add(new Gift(name, quantity));
                        }
                    }
                }
            }

            /// <summary>
            /// A storage item and its quantity.
            /// </summary>
            public class Gift
            {
                /// <summary>
                /// Name of the item.
                /// </summary>
                public readonly string Item;

                /// <summary>
                /// Quantity of the item.
                /// </summary>
                public readonly int Quantity;

                /// <summary>
                /// Initializes a new instance of the <see cref="Gift"/> class.
                /// </summary>
                /// <param name="item">Name of the item.</param>
                /// <param name="quantity">Quantity of the item.</param>
                public Gift(string item, int quantity)
                {
                    Item = item;
                    Quantity = quantity;
                }

                /// <summary>
                /// Whether the item is a reset item.
                /// </summary>
                public bool IsResetGift => Item.Contains("Reset");
            }
        }
    }
}
