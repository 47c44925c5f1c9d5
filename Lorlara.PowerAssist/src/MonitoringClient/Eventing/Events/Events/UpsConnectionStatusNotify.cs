using Lorlara.PowerAssist.Contracts.Data;

namespace Ups.MonitoringClient.Eventing.Events.Events
{
    /// <summary>
    /// The connection to a UPS or to the remote service changed.
    /// </summary>
    public class UpsConnectionStatusNotify : PowerAssistBaseEvent
    {
        public UpsConnectionStatusNotify(MessageNotificationType messageNotificationType)
        {
            MessageNotificationType = messageNotificationType;
        }

        public MessageNotificationType MessageNotificationType { get; set; }
    }
}
