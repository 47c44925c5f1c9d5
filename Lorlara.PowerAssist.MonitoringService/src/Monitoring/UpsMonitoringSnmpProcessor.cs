/*
 * Monitors the UPS over SNMP by scheduling a single repeating Quartz job. Unlike the HID
 * processor, it does no device discovery, so the job is scheduled on every rebuild. One
 * UpsSnmpProcessor is created per processor object and handed to every job it schedules. Failures
 * are logged and rethrown.
 */
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Configuration.Localization;
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Processors;
using Lorlara.PowerAssist.SnmpProcessor;
using Quartz;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring
{
    internal class UpsMonitoringSnmpProcessor : UpsMonitoringProcessorBase
    {
        private UpsSnmpProcessor SnmpProcessor { get; set; }


        public UpsMonitoringSnmpProcessor(ConfigurationClient configurationClient, IUpsEmailService emailService, IServiceProvider serviceProvider) : base(configurationClient, emailService, serviceProvider)
        {
            // Created once in the constructor, so the same SNMP processor instance is reused
            // across all job rebuilds until the monitoring processor itself is replaced.
            SnmpProcessor = new UpsSnmpProcessor();
        }

        protected override void EstablishMonitoringJobs(ConfigurationData configurationData, UpsDataCollection upsDataCollection, UpsShutdownContext shutdownContext)
        {
            try
            {
                // Quartz passes these entries to each UpsSnmpMonitoringJob run under these string
                // keys. The configuration is read from ConfigurationClient, which is the same
                // value PrepareMonitoringJobs supplies as configurationData.
                var jobDataMap = new JobDataMap()
                {
                    {"UpsSnmpProcessor", SnmpProcessor},
                    {"ConfigurationData", ConfigurationClient.Configuration},
                    {"IUpsEmailService", EmailService},
                    {"UpsDataCollection", upsDataCollection},
                    {"UpsShutdownContext", shutdownContext},
                    {"IServiceProvider", ServiceProvider }
                };

                // Uses a fixed job and trigger name within the monitoring group. This relies on
                // PrepareMonitoringJobs deleting the group before each rebuild.
                var job = JobBuilder.Create<UpsSnmpMonitoringJob>()
                    .WithIdentity("SNMP UPS Monitor", GetJobGroupKey())
                    .UsingJobData(jobDataMap)
                    .Build();

                var trigger = TriggerBuilder.Create()
                    .WithIdentity("SNMP UPS Monitor", GetJobGroupKey())
                    .WithSimpleSchedule(x => x.WithIntervalInSeconds(configurationData.UpsPolling.StatusPollingIntervalInSeconds).RepeatForever())
                    .StartNow()
                    .Build();


                UpsSchedulerBase.Scheduler.ScheduleJob(job, trigger).Wait();
                // Fires one immediate extra run in addition to the trigger, which also starts at
                // once and repeats every StatusPollingIntervalInSeconds.
                UpsSchedulerBase.Scheduler.TriggerJob(job.Key, jobDataMap);
            }
            catch (Exception ex)
            {
                Serilog.Log.ForContext<UpsMonitoringProcessorBase>().Error(ex, LocalizerHelper.GetLocalizedString("Service.Error while establishing SNMP monitoring job"));
                throw;
            }
        }
    }
}
