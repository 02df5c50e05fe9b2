/*
 * Sends a message to one user over every transport their standard profile lists. The profile is
 * loaded from StorageService, then the messaging session for this component's FedId is fetched
 * from World.Messaging. The message is posted once per transport name that parses as a
 * MessagingTransportType. Cancellation ends the send silently, and GetNotificationSender finds the
 * world's global instance.
 */
using Ixtarex.OnlinePlatform;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtarex.Engine
{
    [Component("Device/Notification")]
    public class NotificationSenderComponent : MessagingBaseComponent
    {
        public async Task SendPushNotification(Credential credential, string message, TimeSpan delay = default, string type = null, bool replaceMatchingType = false, string action = null, int iconBadgeNumber = 0, CancellationToken ct = default)
        {
            // A default token means the caller gave none. Falling back to the component's own
            // token lets the send stop when the component is cancelled.
            if (ct == default)
            {
                ct = this.CancellationToken;
            }

            try
            {
                var profile = await Session
                    .GetService<StorageService>()
                    .GetProfile(credential)
                    .GetStandardProfile(ct);

                ct.ThrowIfCancellationRequested();

                // If the world has no messaging, the profile is still loaded but nothing is posted
                // and no error is raised.
                if (this.World.Messaging != null)
                {
                    var messagingSession = await this.World.Messaging
                        .GetUserComponentAsync<MessagingSessionComponent>(this.FedId, ct);

                    ct.ThrowIfCancellationRequested();

                    foreach (var transportAsString in profile.AvailableTransports)
                    {
                        // Transport names that do not parse are skipped. The parse is
                        // case-sensitive, so a differently cased name is ignored.
                        if (Enum.TryParse(transportAsString, out MessagingTransportType transport))
                        {
                            await messagingSession.GetTransport(transport)
                                .PostMessage(credential, message, alertKairos: true, isGift: false, delay: delay, label: type, replaceMatchingLabel: replaceMatchingType, ct: ct);

                            ct.ThrowIfCancellationRequested();
                        }
                    }
                }


            }
            catch (OperationCanceledException) { }
        }
    }

    public static class NotificationSenderExtension
    {
        public static NotificationSenderComponent GetNotificationSender(this World world)
        {
            return world.GetGlobalComponent<NotificationSenderComponent>();
        }
    }
}
