/*
 * Declares the asynchronous calls that push UPS readings, notifications, log-refresh signals,
 * connection status and shutdown cancellation to a client.
 */
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.Contracts.Data.MessageNotifications;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lorlara.PowerAssist.Contracts.Interfaces
{
    public interface IUpsMonitorMessageClient
    {
        Task UpsInformationNotify(List<UpsDeviceInformation> allUpsDeviceInfos);
        Task MessageNotify(MessageNotification notification);
        /// <summary>
        /// Takes no data. It only signals that the log has changed.
        /// </summary>
        Task UpsDataLogUpdate();
        Task UpsEventLogUpdate();
        Task UpsConnectionStatusNotify(MessageNotificationType messageType);
        Task CancelShutdownNotify();
    }
}
