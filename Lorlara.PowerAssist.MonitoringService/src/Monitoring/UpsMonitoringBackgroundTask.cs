/*
 * Runs UPS monitoring as a hosted background service. On start it picks a monitoring processor
 * from the configured connection type and starts it against the shared UpsDataCollection. It then
 * starts the scheduled shutdown processor and subscribes to configuration changes, HID device-list
 * changes and several messenger messages. Each handler rebuilds monitoring jobs through whatever
 * processor is current and re-establishes shutdown or heartbeat jobs. Once all of this is wired,
 * the method idles in one-minute waits until the stopping token fires, and any exception is logged
 * and rethrown.
 */
using GalaSoft.MvvmLight.Messaging;
using HidSharp;
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Localization;
using Lorlara.PowerAssist.Data.Configuration;
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.HidProcessor.Accessors;
using Lorlara.PowerAssist.MonitoringService.ClientNotification;
using Lorlara.PowerAssist.MonitoringService.EventServer;
using Lorlara.PowerAssist.MonitoringService.MessageHub;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Processors;
using Lorlara.PowerAssist.MonitoringService.SystemUtilities;
using Lorlara.PowerAssist.Contracts.Data;
using Ups.MonitoringClient.Eventing.Events.Events;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring
{
    internal class UpsMonitoringBackgroundTask : BackgroundService
    {
        private ConfigurationClient ConfigurationClient { get; set; }
        private UpsMonitoringProcessorBase UpsMonitoringProcessor { get; set; }
        private ScheduledSystemProcessor ScheduledSystemShutdownProcessor { get; set; }
        private UpsDataCollection UpsDataCollection { get; set; }
        private IUpsEmailService EmailService { get; set; }
        public IServiceProvider ServiceProvider { get; }
        private SystemShutdownHelper SystemShutdownHelper { get; set; }

        /// <summary>
        /// Starts true and flips to false once, on the first successful master-server connection.
        /// After that, the reset handler passes false to EstablishShutdownJobs.
        /// </summary>
        private bool DoNotEstablishHeartbeatJob { get; set; } = true;

        public UpsMonitoringBackgroundTask(ConfigurationClient configurationClient, IUpsEmailService emailService, IServiceProvider serviceProvider, UpsDataCollection upsDataCollection)
        {
            ConfigurationClient = configurationClient;
            EmailService = emailService;
            ServiceProvider = serviceProvider;
            UpsDataCollection = upsDataCollection;
            SystemShutdownHelper = new SystemShutdownHelper();
        }

        /// <summary>
        /// Maps the configured connection type to a new processor instance on every call.
        /// FromUnknown and FromUsb both give the HID processor, and any value outside the listed
        /// cases throws.
        /// </summary>
        protected UpsMonitoringProcessorBase GetMonitoringProcessor()
        {
            switch (ConfigurationClient.ServerConnectionType)
            {
                case ServerConnectionTypes.FromServer:
                    return new UpsMonitoringCloneProcessor(ConfigurationClient, EmailService, ServiceProvider);
                case ServerConnectionTypes.FromSnmp:
                    return new UpsMonitoringSnmpProcessor(ConfigurationClient, EmailService, ServiceProvider);
                case ServerConnectionTypes.FromWireless:
                    return new UpsMonitoringWirelessProcessor(ConfigurationClient, EmailService, ServiceProvider);
                case ServerConnectionTypes.FromUnknown:
                case ServerConnectionTypes.FromUsb:
                    return new UpsMonitoringHidProcessor(ConfigurationClient, EmailService, ServiceProvider);
                default:
                    throw new ArgumentException("Unknown Server Connection Type - Should not happen!");
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // The processor starts first, which starts the scheduler and prepares its jobs.
                // The shutdown processor is then created with the same UpsDataCollection, so both
                // work on one shared collection.
                UpsMonitoringProcessor = GetMonitoringProcessor();
                await UpsMonitoringProcessor.Start(stoppingToken, UpsDataCollection);

                ScheduledSystemShutdownProcessor = new ScheduledSystemProcessor(ConfigurationClient, EmailService, UpsDataCollection, ServiceProvider);

                await ScheduledSystemShutdownProcessor.Start(stoppingToken);

                // The handlers below read the UpsMonitoringProcessor property when they run, not
                // when they are registered. A processor replaced here is therefore the one later
                // device and message events use.
                ConfigurationClient.ConfigurationChanged += new EventHandler((object? sender, EventArgs e) =>
                {
                    Serilog.Log.Debug("{LocalizedDetectConfigurationChange} {@Configuration}", LocalizerHelper.GetLocalizedString("Service.Detected configuration change. New Configuration"), ConfigurationClient.Configuration);
                    // Waits with CancellationToken.None, so the handler blocks until the
                    // notification is published even while the service is stopping.
                    EventServerBackgroundTask.PublishAsync(new ConfigurationChangedNotify()).Wait(CancellationToken.None);

                    bool changeMonitoringProcessor = true;

                    // Matches the current processor's runtime type against the new connection
                    // type. For example, a running SNMP processor and a new FromWireless setting
                    // match no condition, so the processor is rebuilt.
                    switch (UpsMonitoringProcessor)
                    {
                        // A HID processor is kept only when the new type is FromUsb. A
                        // switch to FromUnknown therefore builds a fresh HID processor.
                        case UpsMonitoringHidProcessor:
                            if (ConfigurationClient.ServerConnectionType == ServerConnectionTypes.FromUsb)
                                changeMonitoringProcessor = false;
                            break;
                        case UpsMonitoringSnmpProcessor:
                            if (ConfigurationClient.ServerConnectionType == ServerConnectionTypes.FromSnmp)
                                changeMonitoringProcessor = false;
                            break;
                        case UpsMonitoringCloneProcessor:
                            if (ConfigurationClient.ServerConnectionType == ServerConnectionTypes.FromServer)
                                changeMonitoringProcessor = false;
                            break;
                        case UpsMonitoringWirelessProcessor:
                            if (ConfigurationClient.ServerConnectionType == ServerConnectionTypes.FromWireless)
                                changeMonitoringProcessor = false;
                            break;
                        default:
                            break;
                    }

                    if (changeMonitoringProcessor)
                    {
                        UpsMonitoringProcessor = GetMonitoringProcessor();
                    }

                    // Clears collected UPS data before jobs are re-prepared, so the new jobs start
                    // from an empty collection rather than one built under the old configuration.
                    UpsDataCollection.Reset();

                    UpsMonitoringProcessor.PrepareMonitoringJobs(UpsDataCollection);

                    ScheduledSystemShutdownProcessor.EstablishShutdownJobs(false);
                });




                // HidSharp raises this for any local device-list change, whatever the configured
                // connection type. The handler re-prepares jobs with the current processor in
                // every case.
                DeviceList.Local.Changed += new EventHandler<DeviceListChangedEventArgs>((object? sender, DeviceListChangedEventArgs e) =>
                {
                    var deviceCount = UpsDeviceDataAccess.GetDeviceCount();

                    // Data is cleared only when no devices remain. With devices still present, the
                    // existing collection is kept and jobs are re-prepared on top of it.
                    if (deviceCount == 0)
                    {
                        UpsDataCollection.Reset();
                    }

                    UpsMonitoringProcessor.PrepareMonitoringJobs(UpsDataCollection);
                    // Clients get UnableToConnectToUps when no devices remain, and UpsConnectionEstablished otherwise.
                    ClientNotificationHelper.NotifyClientAsync(deviceCount == 0 ? MessageNotificationType.UnableToConnectToUps : MessageNotificationType.UpsConnectionEstablished, null, null, ConfigurationClient.Configuration).Wait(stoppingToken);

                    ScheduledSystemShutdownProcessor.EstablishShutdownJobs(true);

                    Serilog.Log.Information("Detected UPS connection status change. Found {DeviceCount} connected UPS Devices", deviceCount);
                });


                // A newly connected event client only causes monitoring jobs to be re-prepared.
                // The data is not reset and shutdown jobs are left alone.
                Messenger.Default.Register<PowerAssistEventClientConnectionMessage>(this, (connectionMessage) =>
                {
                    if (connectionMessage.ConnectionType == PowerAssistEventClientConnectionMessage.ConnectionTypes.Connected)
                        UpsMonitoringProcessor.PrepareMonitoringJobs(UpsDataCollection);
                });

                // A hub reset request runs the full cycle in order: clear data, rebuild monitoring
                // jobs, then rebuild shutdown jobs.
                Messenger.Default.Register<UpsHubResetMonitoringJobRequestMessage>(this, (requestMessage) =>
                {
                    UpsDataCollection.Reset();
                    UpsMonitoringProcessor.PrepareMonitoringJobs(UpsDataCollection);
                    ScheduledSystemShutdownProcessor.EstablishShutdownJobs(DoNotEstablishHeartbeatJob);
                });

                Messenger.Default.Register<UpsSystemShutdownMessage>(this, (shutdownMessage) =>
                {
                    // A cancel request takes priority, and the other message fields are ignored in
                    // that case.
                    if (shutdownMessage.CancelShutdown)
                    {
                        SystemShutdownHelper.CancelShutdown();
                    }
                    else
                    {
                        // When scripted shutdown is enabled but the script file is missing, the
                        // exception is thrown before Shutdown is called, so no shutdown is
                        // started.
                        if (shutdownMessage.ScriptedShutdownEnabled && !File.Exists(shutdownMessage.ScriptedShutdownFilePath))
                        {
                            throw new Exception("Scripted Shutdown Enabled - Script " + shutdownMessage.ScriptedShutdownFilePath + " does not exist - Shutdown Aborted");
                        }

                        SystemShutdownHelper.Shutdown(shutdownMessage.ShutdownTimeDelayInSeconds, shutdownMessage.ScriptedShutdownEnabled, shutdownMessage.ScriptedShutdownFilePath);
                    }
                });

                // Heartbeat check jobs are set up at most once. Failed connections return early,
                // and later successful ones see the flag already false and return too.
                Messenger.Default.Register<MasterServerConnectionStatus>(this, (status) =>
                {
                    if (!status.SuccessfulConnectionToMasterServer)  // not conneted
                        return;

                    if (this.DoNotEstablishHeartbeatJob == false) // already Established...
                        return;

                    DoNotEstablishHeartbeatJob = false;
                    ScheduledSystemShutdownProcessor.EstablishHeartbeatCheckJobs();
                });

                while (!stoppingToken.IsCancellationRequested)
                {
                    // Task.Delay throws when the token is cancelled, so a stop usually leaves
                    // through the catch block below rather than through the loop condition.
                    await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.ForContext<UpsMonitoringBackgroundTask>().Error(ex, LocalizerHelper.GetLocalizedString("Service.Error during background processing"));
                throw;
            }
        }
    }

}
