/*
 * Polls each UPS device in the job map, stores every reading on the monitoring context with the
 * same identifier, pushes all contexts' current readings to every connected hub client, writes
 * each context to the data log once its interval has passed, then checks shutdown thresholds. A
 * device with no matching context throws before the push, so no client update, logging or
 * threshold check happens on that run. Forced garbage collection runs in the finally block whether
 * the run succeeds or fails.
 */
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.HidProcessor.Processor;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using Quartz;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring
{
    public class UpsMasterMonitoringJob : MonitoringJobBase
    {
        public UpsMasterMonitoringJob() : base("Ups Status Monitoring Job")
        {
        }

        protected override void ExecuteMonitoringJob(JobDataMap jobMap, ConfigurationData configurationData, IUpsEmailService emailService, UpsDataCollection upsDataCollection, UpsShutdownContext upsShutdownContext)
        {
            // The pattern match fails for both a null entry and a value of any other type, and
            // both cases throw.
            if(!(jobMap["UpsHidDevice"] is List<HidProcessor.Data.UpsHidDevice> devices))
            {
                throw new Exception($"The {JobName} does not contain the UPS Device List in the job map.");
            }

            try
            {
                foreach (var device in devices)
                {
                    var deviceInformation = UpsHidProcessor.GetUpsInformation(device, configurationData.UpsPolling.ConnectionRetryCount);

                    if(deviceInformation == null)
                    {
                        // A device with no reading is skipped; the devices after it are still
                        // polled, pushed, logged and checked.
                        continue;
                    }

                    var foundMatch = false;

                    // The match ignores case under the invariant culture, so "ABC" matches "abc".
                    // The break means only the first matching context receives the reading.
                    foreach (var monitoringContext in upsDataCollection.UpsMonitoringContexts.Where(t => string.Compare(device.UpsUniqueIdentifier, t.UpsUniqueIdentifier, System.StringComparison.InvariantCultureIgnoreCase) == 0))
                    {
                        monitoringContext.CurrentDeviceInformation = deviceInformation;

                        foundMatch = true;

                        break;
                    }

                    if(!foundMatch)
                    {
                        throw new Exception("Unable to match Ups Device with Ups Device Context, during Master Job execution");
                    }
                }

                // A context whose device gave no reading this run sends whatever reading it
                // already held.
                UpsMonitoringBackgroundTask.MessageHubContext.Clients.All.UpsInformationNotify(upsDataCollection.UpsMonitoringContexts.Select(m => m.CurrentDeviceInformation).ToList());

                upsDataCollection.UpsMonitoringContexts.ForEach(mc =>
                {
                    if (mc.LastTimeWeWroteToLog.HasValue)
                    {
                        // With a 60-second interval, a context last logged 45 seconds ago is
                        // skipped. A context with no timestamp is always logged.
                        if ((DateTime.Now - mc.LastTimeWeWroteToLog.Value).TotalSeconds < configurationData.DataLogFile.LogIntervalInSeconds)
                        {
                            return;
                        }
                    }

                    LogStatusData(mc, configurationData);

                    mc.LastTimeWeWroteToLog = DateTime.Now;

                    // PriorStatus changes only when the log is written, so it holds the status
                    // from the last write, not from the last poll.
                    mc.PriorStatus = mc.CurrentDeviceInformation.Status;
                });

                CheckShutdownThresholds(configurationData, upsDataCollection, emailService, upsShutdownContext);
            }
            finally
            {
                GC.Collect();
            }
        }
    }
}
