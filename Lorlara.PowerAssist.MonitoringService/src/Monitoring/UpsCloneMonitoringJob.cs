/*
 * Polls a remote monitoring server for the devices it reports and mirrors them into the shared
 * UpsDataCollection, so this host works as a clone of that server. A run goes one of two ways. If
 * the connection fails, it sends throttled client notices and at most one email, resets the
 * collection and publishes a disconnected event. If it succeeds, it reconciles the collection
 * against the returned devices and publishes a connected event. Both paths then publish an
 * information event, write throttled status logs and check shutdown thresholds. Three static
 * properties carry connection state from one run to the next, so their values outlive any single
 * job instance.
 */
using GalaSoft.MvvmLight.Messaging;
using Lorlara.PowerAssist.MonitoringService.MessageHub;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using Ups.MonitoringClient.Eventing.Events.Events;
using Ups.MonitoringClient.Monitoring;
using MessageNotificationType = Lorlara.PowerAssist.Contracts.Data.MessageNotificationType;
using Lorlara.PowerAssist.UpsLogging;
using Lorlara.PowerAssist.UpsLogging.Data;
using LoggerFactory = Lorlara.PowerAssist.UpsLogging.LoggerFactory;
using Lorlara.PowerAssist.MonitoringService.ClientNotification;
using Lorlara.PowerAssist.Contracts.Data.Error;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.MonitoringService.EventServer;
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Processors;
using Serilog;
using Lorlara.PowerAssist.Configuration.Localization;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring
{
    public class UpsCloneMonitoringJob : MonitoringJobBase
    {
        /// <summary>
        /// Cleared after the first no-connection email and never set back to true in this class, so
        /// that email is sent at most once per process.
        /// </summary>
        private static bool EmailNotifyOfNoMasterServerConnection { get; set; } = true;

        /// <summary>
        /// Time of the last unable-to-connect client notice; null means the last run connected, so
        /// the next failure notifies at once.
        /// </summary>
        private static DateTime? DelayNoConnectionNotification { get; set; }

        /// <summary>
        /// Becomes true on the first successful poll and nothing in this class resets it, so once
        /// connected the no-connection email stays suppressed.
        /// </summary>
        private static bool MasterServerConnectionEstablished { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpsCloneMonitoringJob"/> class.
        /// </summary>
        public UpsCloneMonitoringJob() : base("Ups Status Monitoring Job")
        {

        }

        ///<inheritdoc />
        protected override void ExecuteMonitoringJob(JobDataMap jobMap, ConfigurationData configurationData, IUpsEmailService emailService, UpsDataCollection upsDataCollection, UpsShutdownContext upsShutdownContext, IServiceProvider serviceProvider)
        {
            try
            {
                // The client is disposed at the end of the try block, before the finally runs.
                using var client = new MonitoringServerClient(configurationData.ServerConnection.ClientConnection.RemoteServerHostName, configurationData.ServerConnection.ClientConnection.RemoteServerPort, configurationData.ServerConnection.NetworkTimeoutSeconds);

                // Blocks the job thread on the async call; a fault from the task surfaces as an
                // AggregateException and leaves through the finally below.
                var upsStatusResponse = client.UpsDeviceInformationAsync().Result;

                // Set whenever the set of monitored devices changes, which decides below whether
                // the UPS logger is rebuilt.
                bool resetLogging = false;
                if (!upsStatusResponse.Succeeded)
                {
                    if (DelayNoConnectionNotification.HasValue)
                    {
                        // Re-notifies only after the configured delay. With 300 seconds and a
                        // first failure at 10:00:00, failures at 10:02 stay silent, and one at
                        // 10:05:01 notifies and restarts the wait from then.
                        if (DelayNoConnectionNotification.Value.AddSeconds(configurationData.ServerConnection.ClientConnection.RemotePowerAssistOfflineNotifyDelayInSeconds) < DateTime.Now)
                        {
                            ClientNotificationHelper.NotifyClientAsync(MessageNotificationType.UnableToConnectToMasterServer,
                                null, null, configurationData).Wait();
                            DelayNoConnectionNotification = DateTime.Now;
                        }
                    }
                    else
                    {
                        // The first failure after a success notifies immediately and starts the
                        // delay window.
                        DelayNoConnectionNotification = DateTime.Now;
                        ClientNotificationHelper.NotifyClientAsync(MessageNotificationType.UnableToConnectToMasterServer,
                            null, null, configurationData).Wait();
                    }

                    // The email is only for a server that has never answered since startup; later
                    // outages rely on the client notices above.
                    if (!MasterServerConnectionEstablished && EmailNotifyOfNoMasterServerConnection)
                    {
                        EmailOfNoMasterServerConnection(emailService, configurationData);
                        EmailNotifyOfNoMasterServerConnection = false;
                    }

                    //reset content for display in webpage
                    upsDataCollection.Reset();
                    EventServerBackgroundTask.PublishAsync(new UpsConnectionStatusNotify(MessageNotificationType.UnableToConnectToMasterServer)).Wait();
                }
                else
                {
                    //Default to network connection type
                    upsStatusResponse.Data.ForEach(u => u.ConnectionTypeId  = (int)UpsDeviceConnectionTypes.Network);

                    // Clearing the timestamp means the next failed poll notifies straight away
                    // instead of waiting out the delay.
                    DelayNoConnectionNotification = null;
                    // An empty collection means no devices are tracked yet, so every reported
                    // device gets a new context.
                    if (upsDataCollection.UpsMonitoringContexts.Select(c => c.CurrentDeviceInformation).ToList().Count == 0)
                    {
                        //First Pass, make sure we add all devices
                        upsStatusResponse.Data.ForEach(dev =>
                        {
                            upsDataCollection.UpsMonitoringContexts.Add(new UpsMonitoringContext(dev.UpsUniqueIdentifier, configurationData)
                            { CurrentDeviceInformation = dev });

                        });

                        resetLogging = true;
                    }
                    else
                    {
                        // First, find all the references in the context objects,
                        // that doesn't exist in the master controller's results.
                        var notinMasterList = new List<UpsMonitoringContext>();
                        // Contexts whose identifier the server no longer reports are gathered for
                        // removal, and any such removal forces a logger reset.
                        upsDataCollection.UpsMonitoringContexts.ForEach(mc =>
                        {
                            if (upsStatusResponse.Data.Any(rd => rd.UpsUniqueIdentifier == mc.UpsUniqueIdentifier))
                                return;

                            notinMasterList.Add(mc);
                            resetLogging = true;
                        });

                        var comparer = new UpsMonitoringContextComparer();
                        // Except drops the stale contexts using the comparer and yields each
                        // remaining element once as that comparer sees it. Example: tracked A and
                        // B, server reports B and C, so A is dropped, B is updated below and C is
                        // added.
                        var totalCollection = upsDataCollection.UpsMonitoringContexts.Except(notinMasterList, comparer).ToList();

                        foreach (var masterDevice in upsStatusResponse.Data)
                        {
                            var found = false;
                            // Only the first context with a matching identifier is updated. A
                            // reported device with no match gets a new context and forces a logger
                            // reset.
                            foreach (var context in totalCollection.Where(t => masterDevice.UpsUniqueIdentifier == t.UpsUniqueIdentifier))
                            {
                                context.CurrentDeviceInformation = masterDevice;
                                found = true;
                                break;
                            }

                            if (!found)
                            {
                                totalCollection.Add(new UpsMonitoringContext(masterDevice.UpsUniqueIdentifier, configurationData)
                                {
                                    CurrentDeviceInformation = masterDevice
                                });
                                resetLogging = true;
                            }
                        }

                        // Replaces the list with the reconciled copy instead of editing the
                        // original in place.
                        upsDataCollection.UpsMonitoringContexts = totalCollection;
                    }

                    MasterServerConnectionEstablished = true;
                    // Broadcasts the connected state over the messenger before the connected event
                    // goes to the event server.
                    Messenger.Default.Send(new MasterServerConnectionStatus
                    {
                        SuccessfulConnectionToMasterServer = MasterServerConnectionEstablished
                    });
                    EventServerBackgroundTask.PublishAsync(new UpsConnectionStatusNotify(MessageNotificationType.ConnectedToMasterServer)).Wait();

                    // Re-registers the logger with the identifier and model of every current
                    // context, so the log registrations follow the tracked devices.
                    if (resetLogging)
                    {
                        //reset Logger
                        LoggerFactory.CreateUpsLogger(false, true, upsDataCollection.UpsMonitoringContexts.Select(d =>
                            new UpsLogRegistrationItem()
                            {
                                UpsUniqueIdentifier = d.UpsUniqueIdentifier,
                                UpsModel = d.CurrentDeviceInformation.ModelNumber
                            }).ToList(), true);
                    }
                }

                //publish event bus
                EventServerBackgroundTask.PublishAsync(new UpsInformationNotify()).Wait();

                // Throttles status logging per device. With LogIntervalInSeconds of 60 and a last
                // write 45 seconds ago, the device is skipped; PriorStatus moves only when an
                // entry is written, so it holds the status of the last logged run.
                upsDataCollection.UpsMonitoringContexts.ForEach(mc =>
                {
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
                // Runs a full collection after every run, whether it succeeded or threw.
                GC.Collect();
            }
        }

    }
}
