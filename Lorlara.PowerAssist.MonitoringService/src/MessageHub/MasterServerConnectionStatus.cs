/*
 * Holds whether a connection to the master server succeeded.
 */
namespace Lorlara.PowerAssist.MonitoringService.MessageHub
{
    class MasterServerConnectionStatus
    {
        public bool SuccessfulConnectionToMasterServer { get; set; }
    }
}
