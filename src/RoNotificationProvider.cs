/*
 * Notification provider registered by the module; it defines no notifications.
 */
using Abp.Localization;
using Abp.Notifications;

namespace Peltafen.Compliance.RoModule
{
    public class RoNotificationProvider : NotificationProvider
    {
        public override void SetNotifications(INotificationDefinitionContext context)
        {
        }
    }
}
