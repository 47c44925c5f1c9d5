/*
 * Schedules one repeating Quartz job that polls wireless UPS units at the configured status
 * interval and also fires it once straight away. EstablishMonitoringJobs puts the shared data
 * collection, the shutdown context, the client's current configuration, the email service and the
 * service provider into the job's data map. Any failure while scheduling is logged and rethrown.
 */
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Configuration.Localization;
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Processors;
using Quartz;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring
{
    /// <summary>
    /// Monitors wireless UPS units. No device list or processor is passed; the job gets everything
    /// it needs from the shared data map.
    /// </summary>
    internal class UpsMonitoringWirelessProcessor : UpsMonitoringProcessorBase
    {
        /// <summary>
        /// Adds no state of its own; all arguments go straight to the base constructor.
        /// </summary>
        public UpsMonitoringWirelessProcessor(ConfigurationClient configurationClient, IUpsEmailService emailService, IServiceProvider serviceProvider) : base(configurationClient, emailService, serviceProvider)
        {
        }

        /// <summary>
        /// The polling interval is read from the configurationData argument, but the job receives
        /// ConfigurationClient.Configuration through the map.
        /// </summary>
        protected override void EstablishMonitoringJobs(ConfigurationData configurationData, UpsDataCollection upsDataCollection, UpsShutdownContext shutdownContext)
        {
            try
            {
                // Same keys as the other processors, except that no device or processor entry is
                // included.
                var jobDataMap = new JobDataMap()
                {
                    {"ConfigurationData", ConfigurationClient.Configuration},
                    {"IUpsEmailService", EmailService},
                    {"UpsDataCollection", upsDataCollection},
                    {"UpsShutdownContext", shutdownContext},
                    {"IServiceProvider", ServiceProvider }
                };

                // The job and its trigger both use the name "Wireless UPS Monitor" within the
                // group returned by GetJobGroupKey.
                var job = JobBuilder.Create<UpsWirelessMonitoringJob>()
                    .WithIdentity("Wireless UPS Monitor", GetJobGroupKey())
                    .UsingJobData(jobDataMap)
                    .Build();

                // StartNow with RepeatForever fires at once, then every interval; for example, 30
                // seconds gives runs at 0, 30 and 60 seconds.
                var trigger = TriggerBuilder.Create()
                    .WithIdentity("Wireless UPS Monitor", GetJobGroupKey())
                    .WithSimpleSchedule(x => x.WithIntervalInSeconds(configurationData.UpsPolling.StatusPollingIntervalInSeconds).RepeatForever())
                    .StartNow()
                    .Build();


                // Blocking here ensures the job is stored before TriggerJob looks up its key.
                UpsSchedulerBase.Scheduler.ScheduleJob(job, trigger).Wait();
                // Immediate extra run on top of the repeating schedule.
                UpsSchedulerBase.Scheduler.TriggerJob(job.Key, jobDataMap);
            }
            catch (Exception ex)
            {
                // Logged under the base type's context, then rethrown unchanged.
                Serilog.Log.ForContext<UpsMonitoringProcessorBase>().Error(ex, LocalizerHelper.GetLocalizedString("Service.Error while establishing Wireless monitoring job"));
                throw;
            }
        }
    }
}
