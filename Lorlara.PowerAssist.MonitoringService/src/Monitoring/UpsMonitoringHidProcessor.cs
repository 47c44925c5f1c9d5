/*
 * Monitors UPS devices over HID. Each time jobs are established, it loads override-processor
 * plugins from assemblies, builds a lookup from device model to processor, and asks
 * UpsDeviceDataAccess for connected devices using that lookup. When devices are found, it
 * registers loggers, merges monitoring contexts into the shared collection and schedules one
 * repeating Quartz job that carries the device list and shared services. When no device is found,
 * it notifies clients and the event server and schedules nothing.
 */
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Configuration.Localization;
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.HidProcessor.Accessors;
using Lorlara.PowerAssist.HidProcessor.Data;
using Lorlara.PowerAssist.Contracts.Interfaces;
using Lorlara.PowerAssist.MonitoringService.ClientNotification;
using Lorlara.PowerAssist.MonitoringService.EventServer;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Processors;
using Lorlara.PowerAssist.UpsLogging;
using Lorlara.PowerAssist.UpsLogging.Data;
using Quartz;
using System.Reflection;
using Lorlara.PowerAssist.Contracts.Data;
using Ups.MonitoringClient.Eventing.Events.Events;
using LoggerFactory = Lorlara.PowerAssist.UpsLogging.LoggerFactory;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring
{
    internal class UpsMonitoringHidProcessor : UpsMonitoringProcessorBase
    {
        /// <summary>
        /// Filled explicitly by LoadOurHidProcessors, which replaces the list on every call.
        /// </summary>
        [System.Composition.ImportMany("IUpsHidProcessor")]
        private List<IUpsHidProcessor> UpsHidProcessors { get; set; }

        public UpsMonitoringHidProcessor(ConfigurationClient configurationClient, IUpsEmailService emailService, IServiceProvider serviceProvider) : base(configurationClient, emailService, serviceProvider)
        {
        }

        /// <summary>
        /// Searches recursively for *OverrideProcessor.dll beside the executing assembly, or under
        /// /app when that directory does not exist. It loads each file into the default load
        /// context and collects IUpsHidProcessor exports through a System.Composition container.
        /// The first processor that lists a model wins. For example, if A lists X and Y and B lists
        /// Y, the result is X→A and Y→A, with an error logged for Y. With no exports the lookup is
        /// empty.
        /// </summary>
        protected Dictionary<string, IUpsHidProcessor> LoadOurHidProcessors()
        {
            // CodeBase is a URI, so it is unescaped and reduced to its directory to give a
            // file-system path.
            var path = Path.GetDirectoryName(Uri.UnescapeDataString(new UriBuilder(Assembly.GetExecutingAssembly().CodeBase).Path));
            List<Assembly> assemblies;

            if (Directory.Exists(path))
            {
                assemblies = Directory.GetFiles(path, "*OverrideProcessor.dll", SearchOption.AllDirectories).Select(System.Runtime.Loader.AssemblyLoadContext.Default.LoadFromAssemblyPath).ToList();
            }
            else
            {
                assemblies = Directory.GetFiles("/app", "*OverrideProcessor.dll", SearchOption.AllDirectories).Select(System.Runtime.Loader.AssemblyLoadContext.Default.LoadFromAssemblyPath).ToList();
            }

            // The container is disposed once exports are listed, but the exported instances are
            // kept in UpsHidProcessors.
            using (var container = new System.Composition.Hosting.ContainerConfiguration()
                .WithAssemblies(assemblies)
                .CreateContainer())
            {
                UpsHidProcessors = container.GetExports<IUpsHidProcessor>().ToList();
            }

            Dictionary<string, IUpsHidProcessor> processorLookup = new Dictionary<string, IUpsHidProcessor>();

            if (UpsHidProcessors.Count == 0)
            {
                return processorLookup;
            }

            UpsHidProcessors.ForEach(p =>
            {
                p.GetModelList().ForEach(m =>
                {
                    if (processorLookup.ContainsKey(m))
                    {
                        Serilog.Log.ForContext<UpsMonitoringBackgroundTask>().Error("{MultipleProcessorsFound} {DeviceModel:l} {OnlyFirstWillBeUse}",
                            LocalizerHelper.GetLocalizedString("Service.Multiple processors were found for:"),
                            m,
                            LocalizerHelper.GetLocalizedString("Service.only the first processor found will be used and the others will be ignored"));
                        // Returning from the inner lambda skips only this duplicate model, and the
                        // processor's remaining models are still added.
                        return;
                    }

                    processorLookup.Add(m, p);
                });
            });


            return processorLookup;
        }

        /// <summary>
        /// Runs on every PrepareMonitoringJobs call, so plugin discovery and device enumeration
        /// repeat on each rebuild.
        /// </summary>
        protected override void EstablishMonitoringJobs(ConfigurationData configurationData, UpsDataCollection upsDataCollection, UpsShutdownContext shutdownContext)
        {
            try
            {
                var hidProcessors = LoadOurHidProcessors();
                var hidDeviceList = GetDeviceContexts(hidProcessors, configurationData.UpsPolling.ConnectionRetryCount);

                // PrepareMonitoringJobs has already deleted the group's jobs before this runs.
                // Returning here leaves no HID job until the next rebuild.
                if (hidDeviceList.Count == 0)
                {
                    ClientNotificationHelper.NotifyClientAsync(MessageNotificationType.UnableToConnectToUps, null, null, ConfigurationClient.Configuration).Wait();
                    EventServerBackgroundTask.PublishAsync(new UpsConnectionStatusNotify(MessageNotificationType.UnableToConnectToUps)).Wait();
                    return;
                }

                LoggerFactory.CreateUpsLogger(false, true, hidDeviceList.Select(d => new UpsLogRegistrationItem()
                {
                    UpsUniqueIdentifier = d.UpsUniqueIdentifier,
                    UpsModel = d.Device.GetProductName()
                }).ToList(), false);

                // Adds one monitoring context per found device to the shared collection, keyed by
                // each device's unique identifier.
                upsDataCollection.Merge(hidDeviceList.Select(dev => new UpsMonitoringContext(dev.UpsUniqueIdentifier, configurationData)).ToList(), configurationData);

                // Quartz passes this map to each UpsHidMonitoringJob run under these string keys.
                // The configuration comes from ConfigurationClient, which is the same value
                // PrepareMonitoringJobs passes in as configurationData.
                var jobDataMap = new JobDataMap()
                {
                    {"UpsHidDevice", hidDeviceList},
                    {"ConfigurationData", ConfigurationClient.Configuration},
                    {"IUpsEmailService", EmailService},
                    {"UpsDataCollection", upsDataCollection},
                    {"UpsShutdownContext", shutdownContext},
                    {"IServiceProvider", ServiceProvider }
                };


                // Uses a fixed job and trigger identity within the group. This only works because
                // PrepareMonitoringJobs deletes the group before rescheduling.
                var job = JobBuilder.Create<UpsHidMonitoringJob>()
                    .WithIdentity("Master UPS Monitor", GetJobGroupKey())
                    .UsingJobData(jobDataMap)
                    .Build();

                // Repeats every StatusPollingIntervalInSeconds with no end, starting at once.
                var trigger = TriggerBuilder.Create()
                    .WithIdentity("Master UPS Monitor", GetJobGroupKey())
                    .WithSimpleSchedule(x => x.WithIntervalInSeconds(configurationData.UpsPolling.StatusPollingIntervalInSeconds).RepeatForever())
                    .StartNow()
                    .Build();


                UpsSchedulerBase.Scheduler.ScheduleJob(job, trigger).Wait();
                // Fires an extra immediate run with the same data map on top of the scheduled
                // trigger.
                UpsSchedulerBase.Scheduler.TriggerJob(job.Key, jobDataMap);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Per-device connection failures come back in the exceptions list and are each logged with
        /// the retry count, and any devices that were found are still returned. A failure of the
        /// whole call is logged once with "Any" and 1, then rethrown.
        /// </summary>
        private List<UpsHidDevice> GetDeviceContexts(Dictionary<string, IUpsHidProcessor> processorLookups, int retryCount)
        {
            try
            {
                var upsDevices = UpsDeviceDataAccess.GetDeviceList(processorLookups, retryCount, out List<Exception> exceptions);

                if (exceptions.Count > 0)
                {
                    exceptions.ForEach(ex =>
                    {
                        Serilog.Log.Logger.Error("{UnableToConnectLocalizedText}",
                            LocalizerHelper.GetLocalizedStringNumberedParms("Service.Unable to connect to UPS {0} after {1} retry attempts", ex.Message.Trim(), retryCount)
                            );
                    });
                }
                return upsDevices;
            }
            catch (Exception e)
            {
                Serilog.Log.Logger.Error(e, LocalizerHelper.GetLocalizedStringNumberedParms("Service.Unable to connect to UPS {0} after {1} retry attempts", "Any", 1));
                throw;
            }
        }
    }
}
