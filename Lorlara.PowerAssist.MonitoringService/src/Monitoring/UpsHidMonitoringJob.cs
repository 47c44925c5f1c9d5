/*
 * Reads each HID UPS in the job map through UpsHidProcessor and stores the result on the existing
 * monitoring context with the same identifier. It never adds contexts, so they must already exist
 * before the job runs. After all devices are read, it publishes an information event, writes
 * throttled status logs, checks shutdown thresholds and forces a garbage collection.
 */
using System;
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.HidProcessor.Data;
using Lorlara.PowerAssist.HidProcessor.Processor;
using Quartz;
using System.Collections.Generic;
using System.Linq;
using Lorlara.PowerAssist.MonitoringService.EventServer;
using Ups.MonitoringClient.Eventing.Events.Events;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Processors;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring
{
    public class UpsHidMonitoringJob : MonitoringJobBase
    {
        /// <summary>
        /// Returns true for this job type so the base class's reset-on-exception handling applies,
        /// which matters because an unmatched device throws below.
        /// </summary>
        protected override bool ShouldResetJobsOnException => true;

        /// <summary>
        /// Initializes a new instance of the <see cref="UpsHidMonitoringJob"/> class.
        /// </summary>
        public UpsHidMonitoringJob() : base("Ups Status Monitoring Job")
        {

        }

        ///<inheritdoc />
        protected override void ExecuteMonitoringJob(JobDataMap jobMap, ConfigurationData configurationData, IUpsEmailService emailService, UpsDataCollection upsDataCollection, UpsShutdownContext upsShutdownContext, IServiceProvider serviceProvider)
        {
            // The job map entry must be a List<UpsHidDevice>; a null value or an entry of another
            // type throws before any device is read.
            if (!(jobMap["UpsHidDevice"] is List<UpsHidDevice> upsHidDevices))
            {
                throw new Exception($"The {JobName} does not contain the UPS Device List in the job map.");
            }

            try
            {
                foreach (var hidDevice in upsHidDevices)
                {
                    var upsDevice = UpsHidProcessor.GetUpsInformation(hidDevice, configurationData.UpsPolling.ConnectionRetryCount);
                    // A null result ends the whole run at once. Remaining devices are not read,
                    // and the publish, logging and threshold steps wait for the next trigger.
                    if (upsDevice == null) //disconnected
                        return;

                    var found = false;
                    // Identifiers match without regard to case, so "ABC" matches a context
                    // registered as "abc"; only the first match is updated.
                    foreach (var context in upsDataCollection.UpsMonitoringContexts.Where(
                                 t => string.Compare(hidDevice.UpsUniqueIdentifier, t.UpsUniqueIdentifier, System.StringComparison.InvariantCultureIgnoreCase) == 0))
                    {
                        context.CurrentDeviceInformation = upsDevice;
                        found = true;
                        break;
                    }

                    if (!found)
                    {
                        // Every polled device must already have a context, otherwise the run stops
                        // here with an exception.
                        throw new Exception("Unable to match Ups Device with Ups Device Context, during Master Job execution");
                    }
                }

                //publish event bus
                EventServerBackgroundTask.PublishAsync(new UpsInformationNotify()).Wait();

                upsDataCollection.UpsMonitoringContexts.ForEach(mc =>
                {
                    // Logging is throttled per device by LogIntervalInSeconds, and PriorStatus is
                    // updated only when a log entry is written.
                    if (mc.LastTimeWeWroteToLog.HasValue &&
                        (DateTime.Now - mc.LastTimeWeWroteToLog.Value).TotalSeconds < configurationData.Logs.DataLogFile.LogIntervalInSeconds)
                        return;

                    LogStatusData(mc, configurationData, serviceProvider);
                    mc.LastTimeWeWroteToLog = DateTime.Now;
                    mc.PriorStatus = mc.CurrentDeviceInformation.Status;
                });

                // check shutdown thresholds
                CheckShutdownThresholds(configurationData, upsDataCollection, emailService, upsShutdownContext, serviceProvider);
            }
            finally
            {
                GC.Collect();
            }
        }
    }
}
