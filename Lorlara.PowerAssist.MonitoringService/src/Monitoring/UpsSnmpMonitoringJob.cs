/*
 * Polls UPS devices over SNMP with a processor taken from the job map and logs each device that is
 * not communicating. It then updates the shared monitoring contexts from the results through the
 * base class. Next it publishes an information event and writes throttled status logs only for
 * communicating devices. Finally it checks shutdown thresholds for the whole collection and forces
 * a garbage collection.
 */
using System;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.MonitoringService.EventServer;
using Lorlara.PowerAssist.SnmpProcessor;
using Quartz;
using System.Linq;
using Serilog;
using Lorlara.PowerAssist.Configuration.Localization;
using Ups.MonitoringClient.Eventing.Events.Events;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Processors;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring
{
    public class UpsSnmpMonitoringJob : MonitoringJobBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UpsSnmpMonitoringJob"/> class.
        /// </summary>
        public UpsSnmpMonitoringJob() : base("Ups Status Monitoring Job")
        {

        }

        ///<inheritdoc />
        protected override void ExecuteMonitoringJob(JobDataMap jobMap, ConfigurationData configurationData, IUpsEmailService emailService, UpsDataCollection upsDataCollection, UpsShutdownContext upsShutdownContext, IServiceProvider serviceProvider)
        {
            try
            {
                // The check sits inside the try, so a missing or wrong-typed processor still
                // reaches the finally.
                if (!(jobMap["UpsSnmpProcessor"] is UpsSnmpProcessor snmpProcessor))
                {
                    throw new Exception($"The {JobName} does not contain the Ups Snmp Processor in the job map.");
                }

                // The returned list can hold devices that did not answer, flagged with
                // UpsNotCommunicating, alongside those that did.
                var upsInformationList = snmpProcessor.GetUpsInformation(configurationData.ServerConnection);

                //Log if not communicating
                upsInformationList.Where(d => d.UpsNotCommunicating)
                    .ToList().ForEach(d => Log.Logger.Error(LocalizerHelper.GetLocalizedStringNumberedParms("Service.Unable to connect to UPS at {0}", d.UpsUniqueIdentifier) ?? ""));

                // Synchronizes before publishing, so the event follows the contexts as updated by
                // this poll.
                SynchronizeUpsMonitoringContext(upsDataCollection, upsInformationList, configurationData);

                //publish event bus
                EventServerBackgroundTask.PublishAsync(new UpsInformationNotify()).Wait();

                upsDataCollection.UpsMonitoringContexts.ForEach(mc =>
                {
                    //Don't Log Data or Check Shutdown if not Communicating
                    if (mc.CurrentDeviceInformation.UpsNotCommunicating)
                        return;

                    // A silent device keeps its old LastTimeWeWroteToLog, so after it recovers it
                    // is logged on the first run past the interval.
                    if (mc.LastTimeWeWroteToLog.HasValue &&
                        (DateTime.Now - mc.LastTimeWeWroteToLog.Value).TotalSeconds < configurationData.Logs.DataLogFile.LogIntervalInSeconds)
                        return;

                    LogStatusData(mc, configurationData, serviceProvider);
                    mc.LastTimeWeWroteToLog = DateTime.Now;
                    mc.PriorStatus = mc.CurrentDeviceInformation.Status;
                });

                CheckShutdownThresholds(configurationData, upsDataCollection, emailService, upsShutdownContext, serviceProvider);
            }
            finally
            {
                GC.Collect();
            }

        }
    }
}
