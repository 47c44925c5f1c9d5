/*
 * Holds what every scheduling processor needs: the configuration client, the email service, the
 * service provider and one Quartz scheduler shared by all subclasses. StartScheduler must run
 * before DeleteCurrentJobs or TriggerJobs, which act on every job in a named group.
 */
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.Configuration;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Quartz.Spi;
using Serilog;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring.Processors
{
    internal abstract class UpsSchedulerBase
    {
        protected readonly IServiceProvider ServiceProvider;
        /// <summary>
        /// Static, so all processors schedule on the same instance; only the first StartScheduler
        /// call creates and starts it.
        /// </summary>
        protected static IScheduler? Scheduler;

        protected ConfigurationClient ConfigurationClient { get; set; }
        protected IUpsEmailService EmailService { get; set; }

        protected UpsSchedulerBase(ConfigurationClient configurationClient, IUpsEmailService emailService, IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
            ConfigurationClient = configurationClient;
            EmailService = emailService;
        }


        protected async Task StartScheduler(CancellationToken stoppingToken)
        {
            if(Scheduler != null)
            {
                return;
            }

            var schedulerFactory = new StdSchedulerFactory();
            Scheduler = await schedulerFactory.GetScheduler(stoppingToken);
            await Scheduler.Start(stoppingToken);
        }
        protected void DeleteCurrentJobs(string jobGroupKey)
        {
            // If Scheduler is still null, the key set is null and the loop throws, so
            // StartScheduler must have completed first.
            var jobKeys = Scheduler?.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(jobGroupKey)).Result;
            foreach (var jobKey in jobKeys!)
            {
                // Waits for the deletion, so a rebuild right after this finds the old job gone.
                Scheduler!.DeleteJob(jobKey).Wait();
            }
        }

        protected void TriggerJobs(string jobGroupKey)
        {
            var jobKeys = Scheduler?.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(jobGroupKey)).Result;
            foreach (var jobKey in jobKeys!)
            {
                // Fires each job in the group at once, outside its trigger schedule, without
                // waiting for the returned task.
                Scheduler?.TriggerJob(jobKey);
            }
        }
    }
}
