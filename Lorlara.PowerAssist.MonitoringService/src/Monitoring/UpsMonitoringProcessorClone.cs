/*
 * Schedules the clone-side UPS monitoring job in the shared Quartz scheduler. It packs the
 * configuration, email service, data collection and shutdown context into a job data map,
 * registers UpsCloneMonitoringJob with a repeating trigger, and requests one immediate run.
 */
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.HidProcessor.Accessors;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Processors;
using Lorlara.PowerAssist.UpsLogging;
using Lorlara.PowerAssist.EmailService;
using Quartz;
using System;
using System.Composition;
using System.Composition.Hosting;
using System.IO;
using Lorlara.PowerAssist.Configuration.Localization;
using Lorlara.PowerAssist.Contracts.Calculations;
using Lorlara.PowerAssist.Contracts.Interfaces;
using Lorlara.PowerAssist.Contracts.Models.ConfigurationForms;
using Lorlara.PowerAssist.MonitoringService.Configuration;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring
{
    /// <summary>
    /// Unlike the master variant, no HID devices are discovered here, and the job data carries no
    /// device list.
    /// </summary>
    internal class UpsMonitoringProcessorClone : UpsMonitoringProcessorBase
    {
        public UpsMonitoringProcessorClone(ConfigurationClient configurationClient, IUpsEmailService emailService, IServiceProvider serviceProvider)
            : base(configurationClient, emailService, serviceProvider)
        {
        }

        protected override void EstablishMonitoringJobs(ConfigurationData configurationData, UpsDataCollection upsDataCollection, UpsShutdownContext shutdownContext)
        {
            try
            {
                // The job data carries ConfigurationClient.Configuration, whereas the polling
                // interval below is taken from the configurationData argument.
                var dataMap = new JobDataMap
                {
                    { "ConfigurationData", ConfigurationClient.Configuration },
                    { "IUpsEmailService", EmailService },
                    { "UpsDataCollection", upsDataCollection },
                    { "UpsShutdownContext", shutdownContext }
                };

                //Define the job
                var upsMonitorJobDetail = JobBuilder.Create<UpsCloneMonitoringJob>()
                    .WithIdentity("Clone UPS Monitor", GetJobGroupKey())
                    .UsingJobData(dataMap)
                    .Build();

                //Define the trigger that polls the ups at an interval
                var upsMonitorTrigger = TriggerBuilder.Create()
                    .WithIdentity("Clone UPS Monitor", GetJobGroupKey()) //Trigger for poll job
                    .WithSimpleSchedule(x => { x.WithIntervalInSeconds(configurationData.UpsPolling.StatusPollingIntervalInSeconds).RepeatForever(); })
                    .StartNow().Build();

                // Wait blocks until the job and trigger are stored. The trigger repeats forever
                // every StatusPollingIntervalInSeconds, so a value of 5 gives a run every five
                // seconds starting now.
                UpsSchedulerBase.Scheduler.ScheduleJob(upsMonitorJobDetail, upsMonitorTrigger).Wait();

                // Requests one more immediate run of the stored job with the same data map, in
                // addition to the trigger's own firings.
                UpsSchedulerBase.Scheduler.TriggerJob(upsMonitorJobDetail.Key, dataMap);
            }
            catch (Exception e)
            {
                // Logs under the base class context and rethrows, so the caller still sees the
                // failure with its original stack.
                Serilog.Log.ForContext<UpsMonitoringProcessorBase>().Error(e, LocalizerHelper.GetLocalizedString("Service.Error while establishing Clone monitoring job"));
                throw;
            }
        }
    }
}
