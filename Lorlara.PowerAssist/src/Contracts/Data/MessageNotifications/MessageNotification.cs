/*
 * Adds a notification kind, a severity, a title and message text to the shared base event.
 */
using Ups.MonitoringClient.Eventing.Events.Events;

namespace Lorlara.PowerAssist.Contracts.Data.MessageNotifications
{
    public class MessageNotification : PowerAssistBaseEvent
    {
        /// <summary>
        /// The levels run from least to most urgent and get the implicit values 0, 1 and 2.
        /// </summary>
        public enum NotificationLevel
        {
            Information,
            Warning,
            Critical
        }

        public MessageNotificationType MessageNotificationType { get; set; }
        public NotificationLevel Level { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
    }
}
