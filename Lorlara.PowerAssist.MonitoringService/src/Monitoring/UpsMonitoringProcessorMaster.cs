/*
 * Discovers plug-in HID processors in OverrideProcessor assemblies, maps each supported UPS model
 * to one processor, connects to the devices those processors can handle, and schedules a repeating
 * master monitoring job over them. EstablishMonitoringJobs drives the flow: LoadOurHidProcessors
 * builds the model lookup, and GetDeviceContexts opens the devices and logs connection errors. UPS
 * logging is then set up, the shared data collection is merged, and the Quartz job is scheduled.
 * The UpsHidProcessors property holds the processors from the latest load.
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
using System.Collections.Generic;
using System.Composition;
using System.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Lorlara.PowerAssist.Contracts.Interfaces;
using Lorlara.PowerAssist.Configuration.Localization;
using Lorlara.PowerAssist.UpsLogging.Data;
using Lorlara.PowerAssist.HidProcessor.Data;
using Lorlara.PowerAssist.Contracts.Models.ConfigurationForms;
using Lorlara.PowerAssist.MonitoringService.Configuration;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring
{
    internal class UpsMonitoringProcessorMaster : UpsMonitoringProcessorBase
    {
        /// <summary>
        /// Filled directly by LoadOurHidProcessors from the composition container's exports.
        /// </summary>
        [ImportMany("IUpsHidProcessor")]
        List<IUpsHidProcessor> UpsHidProcessors { get; set; }

        public UpsMonitoringProcessorMaster(ConfigurationClient configurationClient, IUpsEmailService emailService, IServiceProvider serviceProvider)
            : base(configurationClient, emailService, serviceProvider)
        {
        }

        protected Dictionary<string, IUpsHidProcessor> LoadOurHidProcessors()
        {
            // CodeBase is a file URI. Taking its path and unescaping it turns sequences such as
            // %20 back into characters, so the directory can be found on disk.
            var currentPath = Path.GetDirectoryName(Uri.UnescapeDataString(new UriBuilder(Assembly.GetExecutingAssembly().CodeBase).Path));
            List<Assembly> processorAssemblies;

            if (Directory.Exists(currentPath))
            {
                // Searches this folder and every subfolder for names ending in
                // OverrideProcessor.dll and loads each one into the default load context.
                processorAssemblies = Directory.GetFiles(currentPath, "*OverrideProcessor.dll", SearchOption.AllDirectories).Select(AssemblyLoadContext.Default.LoadFromAssemblyPath).ToList();
            }
            else
            {
                // If the computed folder does not exist, the fixed /app folder is searched
                // instead.
                processorAssemblies = Directory.GetFiles("/app", "*OverrideProcessor.dll", SearchOption.AllDirectories).Select(AssemblyLoadContext.Default.LoadFromAssemblyPath).ToList();
            }

            var configuration = new ContainerConfiguration().WithAssemblies(processorAssemblies);
            using (var container = configuration.CreateContainer())
            {
                // The export list is copied out before the container is disposed at the end of the
                // using block.
                UpsHidProcessors = container.GetExports<IUpsHidProcessor>().ToList();
            }

            var processorLookup = new Dictionary<string, IUpsHidProcessor>();

            //Fill in the dictionary with models and process pairs
            if (UpsHidProcessors.Count == 0)
            {
                //No plugins found
                return processorLookup;
            }

            //For each processor add a model to the lookup
            UpsHidProcessors.ForEach(p =>
            {
                var modelList = p.GetModelList();

                modelList.ForEach(m =>
                {
                    // On a duplicate model the earlier processor keeps it, and return skips only
                    // this model. For example, if A lists X and Y and B lists Y and Z, the result
                    // is X→A, Y→A and Z→B, with one error logged for Y.
                    if (processorLookup.ContainsKey(m))
                    {
                        Serilog.Log.ForContext<UpsMonitoringBackgroundTask>().Error("{MultipleProcessorsFound} {DeviceModel:l} {OnlyFirstWillBeUse}", LocalizerHelper.GetLocalizedString("Service.Multiple processors were found for:"), m, LocalizerHelper.GetLocalizedString("Service.only the first processor found will be used and the others will be ignored"));
                        return;
                    }

                    processorLookup.Add(m, p);
                });
            });

            return processorLookup;
        }


        protected override void EstablishMonitoringJobs(ConfigurationData configurationData, UpsDataCollection upsDataCollection, UpsShutdownContext shutdownContext)
        {
            try
            {
                var processorLookup = LoadOurHidProcessors();
                var deviceList = GetDeviceContexts(processorLookup, configurationData.UpsPolling.ConnectionRetryCount);

                // With no connected device, nothing is logged, merged or scheduled, and the method
                // returns without error.
                if (deviceList.Count == 0)
                {
                    //We cannot establish any monitoring jobs
                    return;
                }

                // Registers one logging entry per device, keyed by its unique identifier, with the
                // device's product name as the model.
                LoggerFactory.CreateUpsLogger(false, true, true, true, deviceList.Select(d => new UpsLogRegistrationItem { UpsUniqueIdentifier = d.UpsUniqueIdentifier, UpsModel = d.Device.GetProductName() }).ToList(), true);

                // Adds a monitoring context per device identifier to the shared collection before
                // the job holding that collection is scheduled.
                upsDataCollection.Merge(deviceList.Select(dev => new UpsMonitoringContext(dev.UpsUniqueIdentifier, configurationData)).ToList(), configurationData);

                // The device list travels under the key UpsHidDevice, so the job receives the
                // devices opened here.
                var dataMap = new JobDataMap
                {
                    { "UpsHidDevice", deviceList },
                    { "ConfigurationData", ConfigurationClient.Configuration },
                    { "IUpsEmailService", EmailService },
                    { "UpsDataCollection", upsDataCollection },
                    { "UpsShutdownContext", shutdownContext }
                };

                //Define the job
                var upsMonitorJobDetail = JobBuilder.Create<UpsMasterMonitoringJob>()
                    .WithIdentity("Master UPS Monitor", GetJobGroupKey())
                    .UsingJobData(dataMap)
                    .Build();

                //Define the trigger that polls the ups at an interval
                var upsMonitorTrigger = TriggerBuilder.Create()
                    .WithIdentity("Master UPS Monitor", GetJobGroupKey()) //Trigger for poll job
                    .WithSimpleSchedule(x => { x.WithIntervalInSeconds(configurationData.UpsPolling.StatusPollingIntervalInSeconds).RepeatForever(); })
                    .StartNow().Build();

                // Blocks until the job and its repeating trigger are stored. TriggerJob then asks
                // for one extra immediate run with the same data.
                UpsSchedulerBase.Scheduler.ScheduleJob(upsMonitorJobDetail, upsMonitorTrigger).Wait();

                UpsSchedulerBase.Scheduler.TriggerJob(upsMonitorJobDetail.Key, dataMap);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private List<UpsHidDevice> GetDeviceContexts(Dictionary<string, IUpsHidProcessor> processorLookups, int retryCount)
        {
            try
            {
                // Returns the devices that connected and, through connectionErrors, the exceptions
                // collected while connecting.
                var deviceList = UpsDeviceDataAccess.GetDeviceList(processorLookups, retryCount, out var connectionErrors);

                if (connectionErrors.Count > 0)
                {
                    connectionErrors.ForEach(ex =>
                    {
                        // Each error is logged with its trimmed message as the UPS and retryCount
                        // as the attempt count. The devices that did connect are still returned.
                        Serilog.Log.Logger.Error("{UnableToConnectLocalizedText}", LocalizerHelper.GetLocalizedStringNumberedParms("Service.Unable to connect to UPS {0} after {1} retry attempts", ex.Message.Trim(), retryCount));
                    });
                }

                return deviceList;
            }
            catch (Exception e)
            {
                // An unexpected failure is logged with Any as the UPS and 1 as the count, then
                // rethrown.
                Serilog.Log.Logger.Error(e, LocalizerHelper.GetLocalizedStringNumberedParms("Service.Unable to connect to UPS {0} after {1} retry attempts", "Any", 1));
                throw;
            }
        }
    }
}
