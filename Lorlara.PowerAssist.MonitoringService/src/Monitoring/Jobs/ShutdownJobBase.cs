/*
 * Provides the shared frame for jobs that shut the system down. Execute pulls the email service,
 * UPS data, configuration client and service provider out of the Quartz job map and passes them,
 * with the map, to the subclass's ExecuteShutdownJob. Missing entries and any error from the
 * subclass are caught and logged, not rethrown to Quartz. InitiateShutdown and EmailOnShutdown are
 * the common final steps that subclasses call after logging events.
 */
using GalaSoft.MvvmLight.Messaging;
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Configuration.Localization;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.Data.Configuration;
using Lorlara.PowerAssist.DataManagement.Database.Enums;
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.MonitoringService.MessageHub;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Quartz;
using Serilog;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring.Jobs
{
    internal abstract class ShutdownJobBase : IJob
    {
        /// <summary>
        /// Static in the base class, so one flag covers every subclass. While a heartbeat run is
        /// waiting, a scheduled shutdown trigger returns without acting, and the reverse also
        /// holds.
        /// </summary>
        protected static bool JobIsRunning;

        protected abstract void ExecuteShutdownJob(JobDataMap jobDataMap, UpsDataCollection upsDataCollection,
            IUpsEmailService emailService, ConfigurationClient configurationClient, IServiceProvider serviceProvider);

        protected ShutdownJobBase(string jobName)
        {
            JobName = jobName;
        }

        /// <summary>
        /// Set per instance by the constructor and used only in error messages.
        /// </summary>
        protected string JobName { get; set; }

        /// <summary>
        /// Runs synchronously and returns an already completed task. The early return leaves the
        /// flag alone because another run owns it.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                if (JobIsRunning)
                {
                    return Task.CompletedTask;
                }

                JobIsRunning = true;

                if (context.JobDetail.JobDataMap["IUpsEmailService"] is not IUpsEmailService emailService)
                {
                    throw new Exception($"The {JobName} does not contain the IStringLocalizer in the job map.");
                }

                if (context.JobDetail.JobDataMap["UpsDataCollection"] is not UpsDataCollection upsDataCollection)
                {
                    throw new Exception($"The {JobName} does not contain the UpsStatuses in the job map.");
                }

                if (context.JobDetail.JobDataMap["ConfigurationClient"] is not ConfigurationClient configurationClient)
                {
                    throw new Exception($"The {JobName} does not contain the ConfigurationClient in the job map.");
                }

                if (context.JobDetail.JobDataMap["IServiceProvider"] is not IServiceProvider serviceProvider)
                {
                    throw new Exception($"The {JobName} does not contain the IServiceProvider in the job map.");
                }

                ExecuteShutdownJob(context.JobDetail.JobDataMap, upsDataCollection, emailService, configurationClient, serviceProvider);

                // Reset on both paths, so an exception does not leave later triggers skipped for
                // good.
                JobIsRunning = false;
            }
            catch (Exception ex)
            {
                JobIsRunning = false;
                Log.ForContext<ShutdownJobBase>().Error(ex, "Error during " + JobName + " execution");
            }

            return Task.CompletedTask;
        }

        protected static void InitiateShutdown(ShutdownConfigItem shutdownConfig)
        {
            // Posted through the MvvmLight default messenger; whichever recipient is registered
            // for UpsSystemShutdownMessage carries out the shutdown, using the configured script
            // when scripted shutdown is enabled.
            var message = new UpsSystemShutdownMessage(false, 5, shutdownConfig.EnableScriptedShutdown,
                shutdownConfig.ScriptedShutdownFilePath);
            Messenger.Default.Send(message);
        }

        protected static void EmailOnShutdown(IUpsEmailService emailService, List<UpsDeviceInformation> upsDeviceInfoList,
            ConfigurationData configuration, string subject, string emailHeader)
        {
            if (configuration.Email.EnableEmailAlertShutdownBegins)
            {
                // Sent only when shutdown-start alerts are enabled, and always with an empty
                // trigger list.
                MonitoringJobBase.HandleEmailNotifications(emailService, upsDeviceInfoList, configuration, subject, emailHeader, new List<UpsTriggerNotificationItem>());
            }
        }
    }
}
