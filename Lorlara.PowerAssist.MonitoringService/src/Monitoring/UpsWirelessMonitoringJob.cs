/*
 * Polls each configured wireless server host in turn and builds one device entry per host. Before
 * each poll it corrects the dongle clock when a check is due. An unreachable host gets a
 * placeholder entry marked not communicating. The list goes to the base class to update the shared
 * contexts, and the job then publishes an information event, writes throttled logs for
 * communicating devices, checks shutdown thresholds and forces a garbage collection. The static
 * LastDongleTimeSyncs dictionary carries per-host sync times across runs.
 */
using System;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Configuration.Localization;
using Lorlara.PowerAssist.EmailService;
using System.Collections.Generic;
using System.Linq;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.MonitoringService.EventServer;
using Ups.MonitoringClient.Eventing.Events.Events;
using Ups.MonitoringClient.Monitoring;
using Quartz;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Serilog;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Processors;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring
{
    /// <summary>
    ///     A job that checks the wireless server
    /// </summary>
    public class UpsWirelessMonitoringJob : MonitoringJobBase
    {
        /// <summary>
        /// Maps host name to the local time of its last successful clock read. Keys use the default
        /// case-sensitive string comparison, so host names that differ only in case are separate
        /// entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> LastDongleTimeSyncs = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="UpsWirelessMonitoringJob"/> class.
        /// </summary>
        public UpsWirelessMonitoringJob() : base("Ups Status Monitoring Job")
        {

        }

        ///<inheritdoc />
        protected override void ExecuteMonitoringJob(JobDataMap jobMap, ConfigurationData configurationData,
            IUpsEmailService emailService, UpsDataCollection upsDataCollection, UpsShutdownContext upsShutdownContext,
            IServiceProvider serviceProvider)
        {
            try
            {
                // Discovery order counts from 1 in host order. Hosts "a", " ", "b" give a=1 and
                // b=2, because blank names are filtered out before the loop.
                var count = 1;

                var upsInformationList = new List<UpsDeviceInformation>();
                // Loop over the configured wireless server host names
                var hostnames = configurationData.ServerConnection.WirelessConnection.HostNames.Where(h => !string.IsNullOrWhiteSpace(h));
                foreach (var hostname in hostnames)
                {
                    // Blocks until the clock check finishes; its errors are caught inside, so a
                    // failed sync does not stop the poll.
                    this.TimeSyncTheDongle(hostname).Wait();

                    // WirelessServerClient needs to be disposed of after each poll to prevent socket leaks
                    using var client = WirelessServerClientPool.GetClient(hostname);
                    // Blocks on the async poll; a fault from the task surfaces as an
                    // AggregateException and ends the run through the finally.
                    var upsInformation = client.UpsDeviceInformationAsync().Result;

                    // Create a default up if unable to connect to the wireless server
                    if (!upsInformation.Succeeded || upsInformation.Data == null)
                    {
                        Log.Logger.Error("Unable to connect to wireless server at {0}. Error: {1} - Details {2}",
                            hostname, upsInformation.Error?.ErrorMessage, upsInformation.Error?.ErrorDetails);
                        // The placeholder uses the host name as its identifier, so each non-blank
                        // host yields one entry even when unreachable.
                        upsInformation = new MonitoringClientResponse<UpsDeviceInformation>(new UpsDeviceInformation
                        {
                            UpsUniqueIdentifier = hostname,
                            UpsNotCommunicating = true,
                            ModelNumber = LocalizerHelper.GetLocalizedString("Service.Unknown"),
                            ConnectionTypeId = (int)UpsDeviceConnectionTypes.Wireless
                        });
                    }

                    //Override these values - each processor needs to supply this information since not
                    //all protocols may support this information.
                    upsInformation.Data.UpsDiscoveredOrderIdx = count++;
                    // Stamps the local machine name on every entry, replacing any value the server
                    // sent.
                    upsInformation.Data.ComputerName =  System.Environment.MachineName;
                    
                    upsInformationList.Add(upsInformation.Data);
                }

                // Updates the shared contexts from this run's list before the event is published.
                SynchronizeUpsMonitoringContext(upsDataCollection, upsInformationList, configurationData);

                //publish event bus
                EventServerBackgroundTask.PublishAsync(new UpsInformationNotify()).Wait();

                upsDataCollection.UpsMonitoringContexts.ForEach(mc =>
                {
                    //Don't Log Data or Check Shutdown if not Communicating
                    if (mc.CurrentDeviceInformation.UpsNotCommunicating)
                        return;

                    // Non-communicating devices skip logging without touching
                    // LastTimeWeWroteToLog. Others are logged at most once per
                    // LogIntervalInSeconds, and only a logged run updates PriorStatus.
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

        /// <summary>
        /// Checks the dongle clock at most every five minutes per host. A missing entry reads as
        /// DateTime.MinValue, so the first call always checks; after a check at 10:00, a call at
        /// 10:04 skips and one at 10:06 checks again. The clock is set when the reported time is
        /// more than 10 seconds off UTC now in either direction. The timestamp is recorded only
        /// after a successful read, so failed reads retry on the next run.
        /// </summary>
        private async Task TimeSyncTheDongle(string wirelessServerHostName)
        {
            if (!LastDongleTimeSyncs.TryGetValue(wirelessServerHostName, out var lastTimeSync))
                lastTimeSync = DateTime.MinValue;

            // Update the Dongle's time every 5 minutes
            if (DateTime.Now.AddMinutes(-5) > lastTimeSync)
            {
                try
                {
                    using var client = WirelessServerClientPool.GetClient(wirelessServerHostName);
                    var currentDateTimeResponse = await client.GetDateTime();
                    if (currentDateTimeResponse.Succeeded)
                    {
                        // Subtracting DateTimeOffset values compares instants, so the offset in
                        // the parsed string is taken into account; a string that fails to parse
                        // throws into the catch below.
                        var utcTime = DateTimeOffset.Parse(currentDateTimeResponse.Data.DateTime);
                        if (Math.Abs((DateTimeOffset.UtcNow - utcTime).TotalSeconds) > 10)
                        {
                            await client.SetDateTime();
                        }

                        LastDongleTimeSyncs[wirelessServerHostName] = DateTime.Now;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, so a host's sync failure never stops its
                    // polling.
                    Log.Logger.Error(
                        $"Failed to sync time with Dongle \"{wirelessServerHostName}\": {ex}");
                }
            }
        }
    }
}
