/*
 * Shuts the machine down when it runs as a client of a remote Power Assist server and that server
 * stops answering. The inherited Execute supplies the job-map objects. ExecuteShutdownJob pings,
 * waits the configured grace period and pings again, and only after two failed pings does it
 * notify the client, log events for each UPS, send email and post the shutdown message.
 * IsMasterPowerAssistOnline performs each ping synchronously with a new client.
 */
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Configuration.Localization;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.Data.Configuration;
using Lorlara.PowerAssist.DataManagement.Database.Enums;
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.MonitoringService.ClientNotification;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Processors;
using Quartz;
using Serilog;
using Ups.MonitoringClient.Monitoring;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring.Jobs
{
    internal class ScheduledHeartbeatJob : ShutdownJobBase
    {
        public ScheduledHeartbeatJob() : base("Monitoring Service Heartbeat Shutdown") { }

        protected override void ExecuteShutdownJob(JobDataMap jobDataMap, UpsDataCollection upsDataCollection,
            IUpsEmailService emailService, ConfigurationClient configurationClient, IServiceProvider serviceProvider)
        {
            // Only a client that takes its data from a server watches that server; other
            // connection types return before any ping.
            if (configurationClient.ServerConnectionType != ServerConnectionTypes.FromServer)
            {
                return;
            }

            if (!configurationClient.Configuration.ServerConnection.ClientConnection.ShutdownIfRemotePowerAssistIsOffline)
            {
                return;
            }

            if (IsMasterPowerAssistOnline(configurationClient))
            {
                return;
            }

            // Blocks the Quartz worker thread for the grace period, so 60 seconds becomes 60000
            // ms. The shared running flag stays set during the wait, so heartbeat triggers that
            // fire meanwhile are skipped.
            Thread.Sleep(configurationClient.Configuration.ServerConnection.ClientConnection.RemotePowerAssistOfflineMaxTimeInSeconds * 1000);

            if (IsMasterPowerAssistOnline(configurationClient))
            {
                return;
            }

            // Entries may be null; only the first is checked, and the client notification is sent
            // once, describing the first UPS.
            var deviceInfoList = upsDataCollection.UpsMonitoringContexts
                .Select(m => m.CurrentDeviceInformation)
                .ToList();

            if(deviceInfoList.Count > 0 && deviceInfoList[0] != null)
            {
                ClientNotificationHelper.NotifyClientAsync(MessageNotificationType.NoHeartbeatDetectedFromMaster, deviceInfoList[0], upsDataCollection, 
                    configurationClient.Configuration).Wait();
            }

            deviceInfoList.ForEach(d =>
            {
                // The estimated shutdown time is just the current time, since shutdown follows at
                // once.
                MonitoringJobBase.LogEvent(EventTypes.Warning, $"{LocalizerHelper.GetLocalizedString("Service.Estimated Time To ShutDown is")} {DateTime.Now:h:mm:ss tt}", configurationClient.Configuration, d, serviceProvider);
                MonitoringJobBase.LogEvent(EventTypes.Critical, LocalizerHelper.GetLocalizedString("Service.Connection to the Master Power Assist computer has been lost. Shutting down immediately") ?? "", configurationClient.Configuration, d, serviceProvider);
            });

            EmailOnShutdown(
                emailService,
                deviceInfoList,
                configurationClient.Configuration,
                LocalizerHelper.GetLocalizedString("Service.Alert - System Shutdown In Progress") ?? "",
                LocalizerHelper.GetLocalizedString("Service.A system shutdown has been triggered. Connection to the Master Power Assist computer has been lost.") ?? "");

            InitiateShutdown(configurationClient.Configuration.Shutdown);
        }

        private static bool IsMasterPowerAssistOnline(ConfigurationClient configurationClient)
        {
            var monitoringServerClient = new MonitoringServerClient(
                configurationClient.Configuration.ServerConnection.ClientConnection.RemoteServerHostName,
                configurationClient.Configuration.ServerConnection.ClientConnection.RemoteServerPort,
                configurationClient.Configuration.ServerConnection.NetworkTimeoutSeconds);
            // Blocks on the ping; a thrown error reaches the base Execute, which logs it and ends
            // the run without shutting down.
            var result = monitoringServerClient.Ping().Result;
            // Online only when the call succeeded and the server answered true; a failed call
            // counts as offline.
            return result.Succeeded && result.Data;
        }
    }
}
