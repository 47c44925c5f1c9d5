/*
 * Builds and rebuilds the Quartz jobs for log cleanup, weekly scheduled shutdowns and the
 * remote-server heartbeat on the scheduler shared through UpsSchedulerBase. Each Establish method
 * first deletes its own job group and then schedules new jobs, so calling it again after a
 * configuration change replaces the old schedule. Every job gets what it needs through a
 * JobDataMap whose keys must match the keys the jobs read. Start must run before any Establish
 * method, because deleting and scheduling need the scheduler to exist.
 */
using Microsoft.AspNetCore.Http;
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Configuration.Localization;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.Data.Configuration;
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Jobs;
using Quartz;
using Serilog;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring.Processors
{
    internal class ScheduledSystemProcessor : UpsSchedulerBase
    {
        /// <summary>
        /// This is the group key for all per-day shutdown jobs; the other two keys serve as both
        /// name and group for their single job.
        /// </summary>
        protected const string ScheduledSystemShutdownJobKey = "Scheduled System Shutdown";
        protected const string MasterPowerAssistHeartbeatKey = "Master Power Assist Heartbeat";
        protected const string CleanupLogsJobKey = "Clean Up Logs";

        protected UpsDataCollection UpsDataCollection { get; set; }

        public ScheduledSystemProcessor(ConfigurationClient configurationClient, IUpsEmailService emailService, UpsDataCollection upsDataCollection, IServiceProvider serviceProvider) : 
            base(configurationClient, emailService, serviceProvider)
        {
            UpsDataCollection = upsDataCollection;
        }

        /// <summary>
        /// Starting the service schedules cleanup and scheduled shutdowns but not the heartbeat.
        /// The heartbeat is added only by EstablishHeartbeatCheckJobs, called directly or through
        /// EstablishShutdownJobs(false).
        /// </summary>
        public async Task Start(CancellationToken stoppingToken)
        {
            await StartScheduler(stoppingToken);
            EstablishShutdownJobs(doNotEstablishHeartbeat: true);
        }

        public void EstablishShutdownJobs(bool doNotEstablishHeartbeat)
        {
            EstablishLogCleanupJobs();
            EstablishScheduledShutdownJobs();
            if(doNotEstablishHeartbeat)
            {
                return;
            }
            EstablishHeartbeatCheckJobs();
        }

        public void EstablishHeartbeatCheckJobs()
        {
            try
            {
                // Deleted before the check, so turning the feature off also removes an existing
                // heartbeat job.
                DeleteCurrentJobs(MasterPowerAssistHeartbeatKey);

                // Scheduling is skipped only when the connection type is not FromServer and remote
                // shutdown is off; ScheduledHeartbeatJob checks each condition again on every run.
                if(ConfigurationClient.ServerConnectionType != ServerConnectionTypes.FromServer &&
                    !ConfigurationClient.Configuration.ServerConnection.ClientConnection.ShutdownIfRemotePowerAssistIsOffline)
                {
                    return;
                }

                var jobDataMap = new JobDataMap
                {
                    { "IUpsEmailService", EmailService },
                    { "UpsDataCollection", UpsDataCollection },
                    { "ConfigurationClient", ConfigurationClient },
                    { "IServiceProvider", ServiceProvider }
                };

                var job = JobBuilder.Create<ScheduledHeartbeatJob>()
                    .WithIdentity(MasterPowerAssistHeartbeatKey, MasterPowerAssistHeartbeatKey)
                    .UsingJobData(jobDataMap)
                    .Build();

                var trigger = TriggerBuilder.Create()
                    .WithIdentity(MasterPowerAssistHeartbeatKey, MasterPowerAssistHeartbeatKey)
                    .WithSimpleSchedule(x => x.WithIntervalInSeconds(ConfigurationClient.Configuration.ServerConnection.HeartbeatCheckPollRateInSeconds).RepeatForever())
                    .Build();

                Scheduler.ScheduleJob(job, trigger).Wait();
            }
            catch (Exception ex)
            {
                // Logged and rethrown so the caller learns that scheduling failed.
                Log.ForContext<UpsMonitoringProcessorBase>().Error(ex, LocalizerHelper.GetLocalizedString("Service.Error while establishing Heartbeat job")!);
                throw;
            }
        }
        public void EstablishLogCleanupJobs()
        {
            try
            {
                DeleteCurrentJobs(CleanupLogsJobKey);

                var jobDataMap = new JobDataMap
                {
                    { "ConfigurationClient", ConfigurationClient },
                    { "IServiceProvider", ServiceProvider }
                };

                var job = JobBuilder.Create<LogCleanupJob>()
                    .WithIdentity(CleanupLogsJobKey, CleanupLogsJobKey)
                    .UsingJobData(jobDataMap)
                    .Build();

                var trigger = TriggerBuilder.Create()
                    .WithIdentity(CleanupLogsJobKey, CleanupLogsJobKey)
                    .WithSimpleSchedule(x => x.WithIntervalInHours(24).RepeatForever())
                    .Build();

                Scheduler.ScheduleJob(job, trigger).Wait();
            }
            catch (Exception ex)
            {
                Log.ForContext<UpsMonitoringProcessorBase>().Error(ex, LocalizerHelper.GetLocalizedString("Service.Error while establishing Log Cleanup job")!);
                throw;
            }
        }

        public void EstablishScheduledShutdownJobs()
        {
            try
            {
                DeleteCurrentJobs(ScheduledSystemShutdownJobKey);

                // Each enabled day gets one job and one cron trigger; disabled days get none.
                ConfigurationClient.Configuration.ScheduledShutdown.DaysOfWeek
                    .Where(d => d.Enabled)
                    .ToList()
                    .ForEach(r =>
                    {
                        var jobDataMap = new JobDataMap
                        {
                            { "IUpsEmailService", EmailService },
                            { "DayOfWeekScheduleConfigItem", r },
                            { "UpsDataCollection", UpsDataCollection },
                            { "ConfigurationClient", ConfigurationClient },
                            { "IServiceProvider", ServiceProvider }
                        };

                        // Names include the day so the jobs in the group stay distinct. Two
                        // entries for the same day produce the same key, which Quartz refuses, and
                        // that exception is logged and rethrown.
                        var job = JobBuilder.Create<ScheduledSystemShutdownJob>()
                            .WithIdentity($"Run Once Scheduled System Shutdown {r.DayOfWeek}", ScheduledSystemShutdownJobKey)
                            .UsingJobData(jobDataMap)
                            .Build();

                        var trigger = TriggerBuilder.Create()
                            .WithIdentity($"Run Scheduled System Shutdown {r.DayOfWeek}", ScheduledSystemShutdownJobKey)
                            .WithCronSchedule(r.CronExpression)
                            .Build();

                        Scheduler.ScheduleJob(job, trigger).Wait();
                    });
            }
            catch (Exception ex)
            {
                Log.ForContext<UpsMonitoringProcessorBase>().Error(ex, LocalizerHelper.GetLocalizedString("Service.Error while establishing Master monitoring job")!);
                throw;
            }
        }
    }
}
