/*
 * Adds a World extension method that returns the world's global NotificationAuthorityComponent.
 */
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    public static class NotificationAuthorityExtension
    {
        public static NotificationAuthorityComponent GetNotificationAuthority(this World world)
        {
            return world.GetGlobalComponent<NotificationAuthorityComponent>();
        }
    }
}
