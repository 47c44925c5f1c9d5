using System.Net.NetworkInformation;

namespace Lorlara.PowerAssist.MonitoringService.MessageHub{
    /// <summary>
    /// Message used to indicate we want scheduler to pause monitoring job and schedule polling jobs
    /// </summary>
    class UpsHubResetMonitoringJobRequestMessage
    {
        /// <summary>
        /// The message has no payload; receiving it is the whole request.
        /// </summary>
        public UpsHubResetMonitoringJobRequestMessage()
        {
                
        }
        
    }




}
