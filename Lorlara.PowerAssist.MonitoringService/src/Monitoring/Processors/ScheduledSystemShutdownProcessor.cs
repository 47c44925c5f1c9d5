/*
 * Schedules Quartz jobs that shut the system down on configured weekdays and that poll the master
 * Power Assist heartbeat. Start launches the scheduler through UpsSchedulerBase and then sets up
 * the shutdown jobs only; the heartbeat job comes from a later call to
 * EstablishShutdownJobs(false) or EstablishHeartbeatCheckJobs. Before scheduling, each establish
 * method calls DeleteCurrentJobs with the same key it uses as its job group. Jobs receive the
 * email service, the shared UpsDataCollection and the ConfigurationClient through their
 * JobDataMap.
 */
namespace Lorlara.PowerAssist.MonitoringService.Monitoring.Processors
{
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Lorlara.PowerAssist.Configuration;
    using Quartz.Impl;
    using Quartz;
    using Lorlara.PowerAssist.MonitoringService.Monitoring.Jobs;
    using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
    using Lorlara.PowerAssist.EmailService;

    /// <summary>
    /// Scheduled shutdown and heartbeat check processor
    /// </summary>
    internal class ScheduledSystemShutdownProcessor : UpsSchedulerBase
    {

        /// <summary>
        /// Group name for every weekday shutdown job and trigger, and the key passed to
        /// DeleteCurrentJobs before they are rebuilt.
        /// </summary>
        protected const string ScheduledSystemShutdownJobKey = "Scheduled System Shutdown";
        /// <summary>
        /// Serves as both name and group for the single heartbeat job and its trigger.
        /// </summary>
        protected const string MasterPowerAssistHeartbeatKey = "Master Power Assist Heartbeat";

        /// <summary>
        /// Handed to every job through its data map, so all jobs work on the same collection
        /// instance.
        /// </summary>
        protected UpsDataCollection UpsDataCollection { get; set; }



        /// <summary>
        /// Scheduled shutdown processor
        /// </summary>
        /// <param name="configurationClient"></param>
        /// <param name="emailService"></param>
        /// <param name="upsDataCollection"></param>
        public ScheduledSystemShutdownProcessor(ConfigurationClient configurationClient,IUpsEmailService emailService, UpsDataCollection upsDataCollection) : base(configurationClient, emailService)
        {

            UpsDataCollection = upsDataCollection;
        }

        /// <summary>
        /// Starts the scheduler and establishes the shutdown jobs.
        /// </summary>
        /// <param name="stoppingToken"></param>
        /// <returns></returns>
        public async Task Start(CancellationToken stoppingToken)
        {
          
            await StartScheduler(stoppingToken);
            // Passing true leaves the heartbeat job out at startup.
            EstablishShutdownJobs(true);
        }

        /// <summary>
        /// Establishes all shutdown timer jobs
        /// </summary>
        public void EstablishShutdownJobs(bool doNotEstablishHeartbeat)
        {
            // Shutdown jobs are rebuilt on every call, whatever the flag says.
            EstablishScheduledShutdownJobs();
            //establish hearbeat jobs after accompaning client is established. otherwise wait.
            if (doNotEstablishHeartbeat)
            {
                // With the flag set, any existing heartbeat job is neither deleted nor recreated.
                return;
            }
            
            EstablishHeartbeatCheckJobs();
        }
        
        /// <summary>
        /// Establishes the master heartbeat check job
        /// </summary>
        public void EstablishHeartbeatCheckJobs()
        {
            try
            {
                DeleteCurrentJobs(MasterPowerAssistHeartbeatKey);
                // The heartbeat job is skipped only when the connection is not Network and
                // ShutdownIfMasterPowerAssistIsOffline is off; either condition alone keeps it.
                // DeleteCurrentJobs has already run at this point.
                if (ConfigurationClient.ServerConnectionType != Lorlara.PowerAssist.Configuration.Helpers.ServerConnectionTypes.Network &&
                    !ConfigurationClient.Configuration.ServerConnection.ShutdownIfMasterPowerAssistIsOffline)
                {
                    return;
                }
                var jobData = new JobDataMap
                {
                    {"IUpsEmailService", EmailService },
                    {"UpsDataCollection", UpsDataCollection },
                    {"ConfigurationClient", ConfigurationClient }
                };

                var job = JobBuilder.Create<ScheduledHeartbeatJob>()
                    .WithIdentity(MasterPowerAssistHeartbeatKey, MasterPowerAssistHeartbeatKey)
                    .UsingJobData(jobData)
                    .Build();

                // The trigger repeats forever at HeartbeatCheckPollRateInSeconds; a value of 30,
                // for example, fires the job every 30 seconds.
                var trigger = TriggerBuilder.Create()
                    .WithIdentity(MasterPowerAssistHeartbeatKey, MasterPowerAssistHeartbeatKey)
                    .WithSimpleSchedule(x =>
                    {
                        //runs every HeartbeatCheckPollRateInSeconds
                        x.WithIntervalInSeconds(ConfigurationClient.Configuration.ServerConnection.HeartbeatCheckPollRateInSeconds).RepeatForever();
                    })
                    .Build();

                // Wait blocks until Quartz has scheduled the job, which keeps this method
                // synchronous; a failure surfaces as an AggregateException.
                Scheduler.ScheduleJob(job, trigger).Wait();

            }
            catch (System.Exception err)
            {
                // The failure is logged under the UpsMonitoringProcessorBase context and rethrown,
                // so it reaches callers such as Start.
                Serilog.Log.ForContext<UpsMonitoringProcessorBase>()
                    .Error(err, Lorlara.PowerAssist.Configuration.Localization.LocalizerHelper.GetLocalizedString("Service.Error while establishing Master monitoring job"));
                throw;
            }
        }
      
        /// <summary>
        /// Establishes EndAllUPS Shutdown Condition NOTE: There Can Be Multiple End All UPSes Shutdowns with different times for each.
        /// </summary>
        public  void EstablishScheduledShutdownJobs()
        {
            try
            {
                DeleteCurrentJobs(ScheduledSystemShutdownJobKey);
                // Only enabled weekdays get a job; with none enabled, no new shutdown job is
                // scheduled after the delete.
                var scheduledJobsToRun = ConfigurationClient.Configuration.ScheduledShutdown.DaysOfWeek.Where(d => d.Enabled).ToList();
                scheduledJobsToRun.ForEach(r =>
                {

                    var jobData = new JobDataMap
                    {
                        {"IUpsEmailService", EmailService },
                        {"DayOfWeekScheduleConfigItem", r },
                        {"UpsDataCollection", UpsDataCollection },
                        {"ConfigurationClient", ConfigurationClient  }
                    };

                // Job and trigger names both include the day's cron expression inside the shared
                // group, so each enabled day needs a distinct expression.
                var allUpsesJob = JobBuilder.Create<ScheduledSystemShutdownJob>()
                    .WithIdentity($"Run Once Scheduled System Shutdown {r.CronExpression}", ScheduledSystemShutdownJobKey)
                    .UsingJobData(jobData)
                        .Build();

                // Each firing of this cron trigger runs the shutdown job with the data for this
                // one day.
                var allUpsesTrigger = TriggerBuilder.Create()
                    .WithIdentity($"Run Scheduled System Shutdown {r.CronExpression}", ScheduledSystemShutdownJobKey)
                    .WithCronSchedule(r.CronExpression)
                    .Build();

                    // Days are scheduled one at a time; an exception stops the loop, keeps the
                    // days already scheduled, and is rethrown by the catch below.
                    Scheduler.ScheduleJob(allUpsesJob, allUpsesTrigger).Wait();
                });
            }
            catch (System.Exception err)
            {
                Serilog.Log.ForContext<UpsMonitoringProcessorBase>()
                    .Error(err, Lorlara.PowerAssist.Configuration.Localization.LocalizerHelper.GetLocalizedString("Service.Error while establishing Master monitoring job"));
                throw;
            }
        }
    }
}
