/*
 * Holds the planned shutdown time, which may be null.
 */
using System;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring.Data
{
    public class UpsShutdownContext
    {
        public DateTime? DateTimeToShutdown { get; set; }
    }
}
