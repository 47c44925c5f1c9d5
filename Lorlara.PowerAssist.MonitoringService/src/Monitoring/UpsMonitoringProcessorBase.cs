/*
 * Provides the shared job lifecycle for the monitoring processors. Start starts the scheduler and
 * then prepares jobs. PrepareMonitoringJobs deletes every job in the "Ups Monitoring" group, has
 * the subclass schedule new ones with a fresh UpsShutdownContext, and then triggers the group.
 * Because each rebuild clears the group first, subclasses can reuse fixed job identities without
 * key collisions.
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
    internal abstract class UpsMonitoringProcessorBase : UpsSchedulerBase
    {
        protected const string UpsMonitoringJobGroupKey = "Ups Monitoring";

        protected abstract void EstablishMonitoringJobs(ConfigurationData configurationData, UpsDataCollection upsDataCollection, UpsShutdownContext shutdownContext);

        protected UpsMonitoringProcessorBase(ConfigurationClient configurationClient, IUpsEmailService emailService, IServiceProvider serviceProvider) : base(configurationClient, emailService, serviceProvider)
        {

        }

        protected string GetJobGroupKey()
        {
            return UpsMonitoringJobGroupKey;
        }

        public void PrepareMonitoringJobs(UpsDataCollection upsDataCollection)
        {
            Serilog.Log.Information("Preparing Monitoring Jobs...");

            DeleteCurrentJobs(GetJobGroupKey());

            // Every rebuild gets a new UpsShutdownContext instance, so jobs from one preparation
            // never share a context with jobs from the next.
            EstablishMonitoringJobs(ConfigurationClient.Configuration, upsDataCollection, new UpsShutdownContext());

            TriggerJobs(GetJobGroupKey());
        }

        public async Task Start(CancellationToken stoppingToken, UpsDataCollection upsDataCollection)
        {
            await StartScheduler(stoppingToken);

            PrepareMonitoringJobs(upsDataCollection);

        }
    }
}
