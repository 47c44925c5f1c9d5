/*
 * Runs a configured weekly shutdown: each Quartz job carries its day's DayOfWeekScheduleConfigItem
 * next to the common objects that ShutdownJobBase extracts. It notifies the client, logs events
 * and sends email as the heartbeat shutdown does, then posts the shutdown message. For a day not
 * set to repeat, it then disables that day in the saved configuration.
 */
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Configuration.Localization;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.Data.Configuration;
using Lorlara.PowerAssist.DataManagement.Database.Enums;
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.MonitoringService.ClientNotification;
using Lorlara.PowerAssist.MonitoringService.MessageHub;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Quartz;
using Serilog;
using Ups.MonitoringClient.Monitoring;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring.Jobs
{
    internal class ScheduledSystemShutdownJob : ShutdownJobBase
    {
        public ScheduledSystemShutdownJob() : base("Scheduled System Shutdown Job") { }

        protected override void ExecuteShutdownJob(JobDataMap jobDataMap, UpsDataCollection upsDataCollection, 
            IUpsEmailService emailService, ConfigurationClient configurationClient, IServiceProvider serviceProvider)
        {
            // A missing item throws; the base Execute catches and logs it, so no shutdown happens.
            if (jobDataMap["DayOfWeekScheduleConfigItem"] is not DayOfWeekScheduleConfigItem dayOfWeekScheduleConfigItem)
            {
                throw new Exception($"The {JobName} does not contain the DayOfWeekScheduleConfigItem in the job map.");
            }

            var deviceInfoList = upsDataCollection.UpsMonitoringContexts
                .Select(m => m.CurrentDeviceInformation)
                .ToList();

            // The client notification goes out once, describing the first UPS, and only when that
            // entry is non-null.
            if (deviceInfoList.Count > 0 && deviceInfoList[0] != null)
            {
                ClientNotificationHelper.NotifyClientAsync(MessageNotificationType.ScheduledShutdownTriggered, deviceInfoList[0], upsDataCollection,
                    configurationClient.Configuration).Wait();
            }

            deviceInfoList.ForEach(d =>
            {
                MonitoringJobBase.LogEvent(EventTypes.Warning, $"{LocalizerHelper.GetLocalizedString("Service.Estimated Time To ShutDown is")} {DateTime.Now:h:mm:ss tt}", configurationClient.Configuration, d, serviceProvider);
                MonitoringJobBase.LogEvent(EventTypes.Critical, LocalizerHelper.GetLocalizedString("Service.Scheduled Shutdown initiated. Shutting down immediately") ?? "" , configurationClient.Configuration, d, serviceProvider);
            });

            EmailOnShutdown(
                emailService, 
                deviceInfoList, 
                configurationClient.Configuration, 
                LocalizerHelper.GetLocalizedString("Service.Alert - Scheduled System Shutdown In Progress") ?? "", 
                LocalizerHelper.GetLocalizedString("Service.A scheduled system shutdown has been triggered. The server is automatically being shut down based on shutdown parameters in the Power Assist application. ") ?? "");

            // This only posts the shutdown message, so the configuration update below still runs.
            InitiateShutdown(configurationClient.Configuration.Shutdown);
            
            // Repeating days stay enabled and fire again on their cron schedule.
            if (dayOfWeekScheduleConfigItem.RepeatEnabled)
            {
                return;
            }

            // Matched by day of week in the current configuration; SingleOrDefault throws if two
            // entries share the day, and the base Execute logs that.
            var configItemToDisable = configurationClient.Configuration.ScheduledShutdown.DaysOfWeek.
                SingleOrDefault(d => d.DayOfWeek == dayOfWeekScheduleConfigItem.DayOfWeek);

            if(configItemToDisable == null)
            {
                return;
            }

            // Saved so the change persists; EstablishScheduledShutdownJobs builds jobs only for
            // enabled days, so its next rebuild leaves this day out.
            configItemToDisable.Enabled = false;
            configurationClient.Save();
        }
    }
}
