/*
 * Sets up the Quartz schedule for clone mode. It packs the shared configuration, services and
 * state into a JobDataMap, registers an UpsCloneMonitoringJob with a trigger that repeats at the
 * configured polling interval, and fires one extra run straight away. Any failure during setup is
 * logged and rethrown to the caller.
 */
using System;
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Configuration.Localization;
using Lorlara.PowerAssist.EmailService;
using Quartz;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Processors;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring
{
    internal class UpsMonitoringCloneProcessor : UpsMonitoringProcessorBase
    {
        public UpsMonitoringCloneProcessor(ConfigurationClient configurationClient,
            IUpsEmailService emailService,
            IServiceProvider serviceProvider) :
            base(configurationClient, emailService, serviceProvider)
        {
        }

        protected override void EstablishMonitoringJobs(ConfigurationData configurationData,
            UpsDataCollection upsDataCollection,
            UpsShutdownContext shutdownContext)
        {
            try
            {
                // define the name and group of the job
                var jobMap = new JobDataMap
                {
                    {"ConfigurationData", ConfigurationClient.Configuration},
                    {"IUpsEmailService", EmailService},
                    {"UpsDataCollection", upsDataCollection},
                    {"UpsShutdownContext", shutdownContext},
                    {"IServiceProvider", ServiceProvider}
                };

                // The job and the trigger share the name "Clone UPS Monitor" in the group from
                // GetJobGroupKey. The map's configuration comes from
                // ConfigurationClient.Configuration, while the interval comes from the
                // configurationData parameter.
                var monitoringJobDetail = JobBuilder.Create<UpsCloneMonitoringJob>()
                    .WithIdentity("Clone UPS Monitor", GetJobGroupKey())
                    .UsingJobData(jobMap)
                    .Build();
                
                // Trigger the job to run now, and then repeat every x seconds
                var trigger = TriggerBuilder.Create()
                    .WithIdentity("Clone UPS Monitor", GetJobGroupKey())
                    .WithSimpleSchedule(x => x.WithIntervalInSeconds(
                            configurationData.UpsPolling.StatusPollingIntervalInSeconds)
                        .RepeatForever())
                    .StartNow()
                    .Build();

                // The trigger starts now and repeats forever; with a 10 second polling interval,
                // runs are due at 0, 10, 20 seconds and so on. Wait blocks until the scheduler has
                // accepted the job.
                UpsSchedulerBase.Scheduler.ScheduleJob(monitoringJobDetail, trigger).Wait();
                // Fires the job once more right away with the same map as trigger data; this call
                // is not awaited.
                UpsSchedulerBase.Scheduler.TriggerJob(monitoringJobDetail.Key, jobMap);
            }
            catch (Exception e)
            {
                // Logs under the base processor type's context and rethrows, so the caller sees
                // the original failure.
                Serilog.Log.ForContext<UpsMonitoringProcessorBase>().Error(e, LocalizerHelper.GetLocalizedString("Service.Error while establishing Clone monitoring job"));
                throw;
            }
        }
    }

}
