/*
 * Carries shutdown instructions: whether to cancel a pending shutdown, the delay before it, and
 * whether to run a script and from which path.
 */
namespace Lorlara.PowerAssist.MonitoringService.MessageHub
{
    public class UpsSystemShutdownMessage
    {
        public UpsSystemShutdownMessage(bool cancelShutdown,
            int shutdownTimeDelayInSeconds,
            bool scriptedShutdownEnabled,
            string scriptedShutdownFilePath)
        {
            CancelShutdown = cancelShutdown;
            ShutdownTimeDelayInSeconds = shutdownTimeDelayInSeconds;
            ScriptedShutdownEnabled = scriptedShutdownEnabled;
            ScriptedShutdownFilePath = scriptedShutdownFilePath;
        }

        public bool CancelShutdown { get; set; }

        /// <summary>
        /// The constructor stores the delay unchecked, so zero or negative values pass through.
        /// </summary>
        public int ShutdownTimeDelayInSeconds { get; set; }

        public bool ScriptedShutdownEnabled { get; set; }

        public string ScriptedShutdownFilePath { get;  set; }
    }
}
