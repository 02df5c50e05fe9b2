/*
 * Wraps one named channel of the session's MessagingService. On the server, and only for the
 * non-push types, the transport listens for message alerts and fetches new messages. Each fetch
 * waits until synchronization is not paused, retrieves the messages, drops ids it has already
 * delivered and raises MessageReceived with the rest. Delivered ids are kept in toDelete, and
 * ConfirmProcessed sends them to DeleteMessages. PostMessage and RegisterDevice pass straight
 * through to the channel, with the secure flag set only for the secured type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixtarex.OnlinePlatform;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    public static class MessagingTransportTypeEx
    {
        /// <summary>
        /// apns, mpns, wns and gcm count as push types. secured and inbox do not, so only those two
        /// ever fetch messages.
        /// </summary>
        public static bool IsPushNotificationType(this MessagingTransportType type)
        {
            return type == MessagingTransportType.apns || type == MessagingTransportType.mpns ||
                   type == MessagingTransportType.wns || type == MessagingTransportType.gcm;
        }
    }


    public class MessagingTransport
    {
        public MessagingTransportType Transport { get; private set; }
        public Session Session { get; private set; }
        public MessagingSessionComponent Manager { get; private set; }

        /// <summary>
        /// This set holds every message id already raised, and it is also the list handed to
        /// DeleteMessages. Nothing in this class removes ids from it.
        /// </summary>
        private HashSet<string> toDelete = new HashSet<string>();
        

        public event EventHandler<IEnumerable<Ixtarex.OnlinePlatform.Messaging.MessageData>> MessageReceived;

        private Ixtarex.OnlinePlatform.Messaging messaging;

        public MessagingTransport(MessagingSessionComponent manager, MessagingTransportType transport, Session session)
        {
            Transport = transport;
            Session = session;
            Manager = manager;
            // The channel is chosen by the enum name. For example, MessagingTransportType.inbox
            // looks up "inbox".
            messaging = Session.GetService<MessagingService>().GetMessaging(transport.ToString());
        }

        public async Task InitMessageReceiver(System.Threading.CancellationToken ct)
        {
            // Clients and push transports return here without subscribing or fetching.
            if (!Manager.World.IsServer() || Transport.IsPushNotificationType())
                return;

            // Manager.Manager is the session component's own Manager, which MessagingBaseComponent
            // bound to World.Messaging.
            var component = await Manager.Manager.GetUserComponentAsync<AlertsComponent>(Manager.FedId, ct);
            if (ct.IsCancellationRequested)
                return;
            
            if (component != null)
                component.NewAlert += MessagingTransport_NewAlert;

            await GetMessagesAsync(ct);
        }

        public void Stop()
        {
            var component = Manager.Manager.GetComponent<AlertsComponent>();
            
            if (component != null)
                component.NewAlert -= MessagingTransport_NewAlert;
        }

        private void MessagingTransport_NewAlert(object sender, Alert e)
        {

            if (e.Type == Ixtarex.OnlinePlatform.AlertType.Message)
            {
                // A refetch happens only for message alerts whose Transport string equals this
                // transport's name. An alert of type Message is assumed to be a MessageAlert by
                // the cast.
                if (((MessageAlert)e).Transport == Transport.ToString())
                    MoreAsync.FireAndForgetTask(GetMessagesAsync(Manager.CancellationToken));
            }
        }

        private async Task GetMessagesAsync(System.Threading.CancellationToken ct)
        {
            Ixtarex.OnlinePlatform.Messaging.MessageList messages;
            try
            {
                // Retrieval waits until "IsSynchronizationPaused" becomes false.
                await Manager.Manager.World.Synchronization.AwaitPredicate<bool>("IsSynchronizationPaused", x => !x, ct);
                ct.ThrowIfCancellationRequested();

                messages = await messaging.RetrieveMessages(ct: ct);
                ct.ThrowIfCancellationRequested();
            }
            catch (OnlineRequestFailedException)
            {
                return;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            var newMessages = new List<Ixtarex.OnlinePlatform.Messaging.MessageData>();
            foreach (var mess in messages.Messages)
            {
                // For example, a first fetch of ids A and B raises both and records them. A later
                // fetch of B and C raises only C.
                if (!toDelete.Contains(mess.Id)) 
                {
                    newMessages.Add(mess);
                    toDelete.Add(mess.Id);
                }
            }

            if (newMessages.Count > 0)
                RaiseMessageReceived(newMessages);
            
        }
        public void RaiseMessageReceived(List<Ixtarex.OnlinePlatform.Messaging.MessageData> newMessages)
        {
            MessageReceived?.Invoke(this, newMessages);
        }

        public virtual async Task ConfirmProcessed(System.Threading.CancellationToken ct)
        {
            // With no recorded ids, no delete request is made.
            if (toDelete != null && toDelete.Any())
            {
                try
                {
                    await messaging.DeleteMessages(ct: ct, toDelete: toDelete);
                }
                catch (Exception e)
                {
                    // Online request failures are swallowed. Every other exception is rethrown to
                    // the caller.
                    if (!(e is IOnlineRequestException))
                        throw;
                }
            }
        }

        public async Task<bool> RegisterDevice(string endpoint, System.Threading.CancellationToken ct)
        {
            return await messaging.RegisterDevice(endpoint, ct);
        }

        public async Task PostMessage(Credential credential, string body, bool alertKairos = false, bool isGift=false,
            TimeSpan delay = default(TimeSpan),
            string label = null,
            bool replaceMatchingLabel = false,
            bool rollover = false,
            Dictionary<string, string> customArgs = null,
            System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            // The secure flag follows the transport type rather than a parameter, so only the
            // secured transport posts securely.
            bool isSecure = Transport == MessagingTransportType.secured;            
            await messaging.PostMessage(credential, body, alertKairos,
                isGift,
                isSecure, 
                delay, 
                null,
                label, 
                replaceMatchingLabel,
                rollover: rollover,
                customArgs: customArgs,
                ct: ct);
        }
    }
}
