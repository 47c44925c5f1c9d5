using System;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring.Data
{
    /// <summary>
    /// Ties a discovered UPS, by its discovery index, to an email address for notifications.
    /// </summary>
    public class UpsTriggerNotificationItem
    {
        /// <summary>
        /// Sequence Index of Discovered Ups Order 
        /// </summary>
        public int UpsDiscoveredOrderIdx { get; set; }
        /// <summary>
        /// Email to Send Notifications to
        /// </summary>
        public string  EmailTrigger { get; set; }
    }

}
