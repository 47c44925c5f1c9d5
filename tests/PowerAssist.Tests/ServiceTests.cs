/*
 * Drives the running service over HTTP and MQTT. It covers health and maintenance flags, shutdown
 * configuration with validation, YAML and QR descriptions, reading types, UPS logs written by the
 * monitoring code, file validation, test e-mail, a scheduler error and event delivery. Tests that
 * change configuration go through ServiceFixture.ChangeConfiguration and wait for the service to
 * show the change. Several of them restore the setting in a finally block so later tests see
 * defaults.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.Contracts.Data.Enums;
using Lorlara.PowerAssist.Contracts.Data.Error;
using Lorlara.PowerAssist.Contracts.Data.Logs;
using Lorlara.PowerAssist.Contracts.Data.QrCode;
using Lorlara.PowerAssist.Contracts.Data.Requests;
using Lorlara.PowerAssist.Contracts.Data.Responses;
using Lorlara.PowerAssist.Contracts.Data.Ups;
using Lorlara.PowerAssist.DataManagement.Database.Enums;
using Lorlara.PowerAssist.MonitoringService.Monitoring;
using Lorlara.PowerAssist.UpsLogging.Reading;
using MQTTnet;
using DataLogItem = Lorlara.PowerAssist.Contracts.Data.Logs.DataLogItem;
using Microsoft.Extensions.DependencyInjection;
using Ups.MonitoringClient.Eventing.Events.Events;
using Xunit;

namespace PowerAssist.Tests;

[Collection("Service")]
public class ServiceTests
{
    private readonly ServiceFixture _service;

    public ServiceTests(ServiceFixture service) => _service = service;

    /// <summary>
    /// Exposes the monitoring jobs' own data logging.
    /// </summary>
    private class MonitoringProbe : UpsHidMonitoringJob
    {
        public static void Log(UpsMonitoringContext context, ConfigurationData configuration, IServiceProvider services) => LogStatusData(context, configuration, services);
    }

    [Fact]
    public void Ping_AndMaintenanceModeFollowsTheLocalFlag()
    {
        Assert.True(_service.Get<bool>("Ping"));
        Assert.False(_service.Get<bool>("InMaintenanceMode"));
        // Each step waits until the endpoint shows the new flag, so the toggle ends with the flag
        // off.
        _service.ChangeConfiguration(c => c.Configuration.Shutdown.MaintenanceModeActive = true, s => s.Get<bool>("InMaintenanceMode"));
        _service.ChangeConfiguration(c => c.Configuration.Shutdown.MaintenanceModeActive = false, s => !s.Get<bool>("InMaintenanceMode"));
    }

    [Fact]
    public void ShutdownConfig_GetPostAndMobilePost_ValidateAndSave()
    {
        var current = _service.Get<ShutdownConfigResponse>("ShutdownConfig");
        Assert.False(current.MultipleUpses);

        var valid = new ShutdownConfigItem { ShutdownType = ShutdownType.BatteryTimeRemaining, BatteryTimeRemainingMinutes = 15, BatteryCapacityPercent = 20, AfterXMinutes = 1 };
        // A valid POST is checked both through GET and in the saved XML file.
        Assert.Equal(HttpStatusCode.OK, _service.Client.PostAsJsonAsync("ShutdownConfig", valid).Result.StatusCode);
        Assert.Equal(15, _service.Get<ShutdownConfigResponse>("ShutdownConfig").ShutdownConfig.BatteryTimeRemainingMinutes);
        Assert.Contains("<BatteryTimeRemainingMinutes>15</BatteryTimeRemainingMinutes>", File.ReadAllText(ServiceFixture.ConfigFile));

        valid.ShutdownType = ShutdownType.BatteryCapacity;
        // 100 lies outside the BatteryCapacityPercent range of 2 to 99, so the service answers 400
        // with the validator's message in ErrorDetails.
        valid.BatteryCapacityPercent = 100;
        var rejected = _service.Client.PostAsJsonAsync("ShutdownConfig", valid).Result;
        Assert.Equal(HttpStatusCode.BadRequest, rejected.StatusCode);
        var error = rejected.Content.ReadFromJsonAsync<PowerAssistError>().Result;
        Assert.Equal(400, error.ErrorCode);
        Assert.Contains("between 2% and 99%", error.ErrorDetails);

        // Maintenance mode is turned on first to check that the mobile POST keeps it. The request
        // sets no maintenance field, yet MaintenanceModeActive must stay true.
        _service.ChangeConfiguration(c => c.Configuration.Shutdown.MaintenanceModeActive = true, s => s.Get<bool>("InMaintenanceMode"));
        try
        {
            var mobile = new UpdateMobileShutdownConfigRequest { ShutdownType = ShutdownType.AfterXMinutes, AfterXMinutes = 5, BatteryCapacityPercent = 20, BatteryTimeRemainingMinutes = 15, ShutdownIfAllUpsLosesPower = false };
            Assert.Equal(HttpStatusCode.OK, _service.Client.PostAsJsonAsync("MobileShutdownConfig", mobile).Result.StatusCode);
            var saved = _service.Get<ShutdownConfigResponse>("ShutdownConfig").ShutdownConfig;
            Assert.Equal(ShutdownType.AfterXMinutes, saved.ShutdownType);
            Assert.Equal(5, saved.AfterXMinutes);
            Assert.True(saved.MaintenanceModeActive);
            // An AfterXMinutes of 0 is below the range accepted for AfterXMinutes shutdowns.
            mobile.AfterXMinutes = 0;
            Assert.Equal(HttpStatusCode.BadRequest, _service.Client.PostAsJsonAsync("MobileShutdownConfig", mobile).Result.StatusCode);
        }
        finally
        {
            // A new ShutdownConfigItem restores all shutdown defaults, including maintenance mode
            // off.
            _service.ChangeConfiguration(c => c.Configuration.Shutdown = new ShutdownConfigItem(), s => !s.Get<bool>("InMaintenanceMode"));
        }
    }

    [Fact]
    public void YamlAndQrCode_DescribeTheConfiguration()
    {
        // The defaults give a USB connection and a BatteryCapacity shutdown, and QrCode carries
        // the fixture's REST and eventing ports.
        Assert.Contains("connectionType: FromUsb", _service.Client.GetStringAsync("ServerConnectionConfigYaml").Result);
        Assert.Contains("shutdownType: BatteryCapacity", _service.Client.GetStringAsync("ShutdownConfigYaml").Result);
        var qr = _service.Get<QrCodeData>("QrCode");
        Assert.Equal(8210, qr.RestEpaPort);
        Assert.Equal(8211, qr.EventingEpaPort);
    }

    [Fact]
    public void ReadingTypes_AreLocalizedAndOnlyNumbersTrend()
    {
        var types = _service.Get<List<UpsReadingType>>("ReadingTypes");
        // The endpoint returns one entry per ReadingTypes.List item, each with a localized name
        // and unit, and AcPresent is not trendable.
        Assert.Equal(ReadingTypes.List.Count, types.Count);
        var runtime = types.Single(t => t.Id == ReadingTypes.RunTimeToEmpty.Value);
        Assert.Equal(("Runtime To Empty", "minutes", true), (runtime.Name, runtime.UnitOfMeasureLabel, runtime.IsTrendable));
        Assert.Equal("%", types.Single(t => t.Id == ReadingTypes.PercentLoad.Value).UnitOfMeasureLabel);
        Assert.False(types.Single(t => t.Id == ReadingTypes.AcPresent.Value).IsTrendable);
    }

    [Fact]
    public void ReadingsAndEventsTheMonitoringCodeWrote_AreServedAsUpsLogsCsvAndTrend()
    {
        // A new identifier keeps rows from earlier runs out of every query below.
        var id = Guid.NewGuid().ToString("N");
        var config = new ConfigurationData();
        var device = new UpsDeviceInformation { UpsUniqueIdentifier = id, ModelNumber = "Pro 1500", Manufacturer = "Altaria", Version = "1.0", Status = new UpsStatus { RemainingCapacityInPercent = 87, RunTimeToEmptyInSeconds = 1200, IsAcPresent = true } };
        // Sets two input voltages before one log call, so the trend below must hold a single point
        // with the later value, 231.
        device.Status.SetInputVoltage(230);
        device.Status.SetInputVoltage(231);
        // Writes readings and an event through the service provider, which opens the service's own
        // SQLite file, so the HTTP endpoints must return what was written here.
        MonitoringProbe.Log(new UpsMonitoringContext(id, config) { CurrentDeviceInformation = device }, config, _service.Services);
        MonitoringJobBase.LogEvent(EventTypes.Warning, "On battery", config, device, _service.Services);

        // The UPS row is created from the logged device information, including its manufacturer.
        var ups = Assert.Single(_service.Get<List<UpsItem>>($"Ups?upsUniqueIdentifier={id}"));
        Assert.Equal("Altaria", ups.Manufacturer);
        Assert.Equal(HttpStatusCode.OK, _service.Client.PostAsJsonAsync("UpsName", new UpdateUpsNameRequest { UpsUniqueIdentifier = id, Name = "Rack A" }).Result.StatusCode);
        Assert.Equal("Rack A", Assert.Single(_service.Get<List<UpsItem>>($"Ups?upsUniqueIdentifier={id}")).Name);
        // An empty name and an identifier with no UPS are both rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, _service.Client.PostAsJsonAsync("UpsName", new UpdateUpsNameRequest { UpsUniqueIdentifier = id, Name = "" }).Result.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, _service.Client.PostAsJsonAsync("UpsName", new UpdateUpsNameRequest { UpsUniqueIdentifier = "missing", Name = "x" }).Result.StatusCode);

        var data = _service.Get<List<DataLogItem>>($"DataLog?upsUniqueIdentifier={id}");
        Assert.Equal("87", data.Single(d => d.ReadingType == nameof(ReadingTypes.RemainingCapacity)).Reading);
        Assert.Equal("minutes", data.Single(d => d.ReadingType == nameof(ReadingTypes.RunTimeToEmpty)).UnitType);
        // No battery voltage was set, so its reading comes back as an empty string.
        Assert.Equal("", data.Single(d => d.ReadingType == nameof(ReadingTypes.BatteryVoltage)).Reading);
        // In the CSV, the reading type name and its value are adjacent fields.
        Assert.Contains("RemainingCapacity,87", _service.Client.GetStringAsync($"DataLogCsv?upsUniqueIdentifier={id}").Result);
        var trend = Assert.Single(_service.Get<List<DataLogItem>>($"Trend?upsUniqueIdentifier={id}&readingTypeId={ReadingTypes.InputVoltage.Value}&phaseIndex=1"));
        Assert.Equal("231", trend.Reading);

        // The event logged as Warning must come back as the only event, with that message and
        // severity, and it must also appear in the CSV.
        var events = _service.Get<List<Lorlara.PowerAssist.Contracts.Data.Logs.EventLogItem>>($"EventLog?upsUniqueIdentifier={id}");
        Assert.Equal(("On battery", "Warning"), (Assert.Single(events).Message, events[0].Severity));
        Assert.Contains("On battery", _service.Client.GetStringAsync($"EventLogCsv?upsUniqueIdentifier={id}").Result);
    }

    [Fact]
    public void ValidateFile_GivesEachAnswer()
    {
        var file = Path.GetTempFileName();
        try
        {
            // With no query parameter the answer is FileRequired, a path that does not exist gives
            // FileNotFound, and a readable temporary file gives FileOk.
            Assert.Equal(FileAccessValidationTypes.FileRequired, _service.Get<FileAccessValidationTypes>("ValidateFile"));
            Assert.Equal(FileAccessValidationTypes.FileNotFound, _service.Get<FileAccessValidationTypes>($"ValidateFile?filePathToValidate={file}.missing"));
            Assert.Equal(FileAccessValidationTypes.FileOk, _service.Get<FileAccessValidationTypes>($"ValidateFile?filePathToValidate={file}"));
            // Holding the file open with FileShare.None makes the service's attempt to open it
            // fail, so the answer is FileCannotBeRead.
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.Equal(FileAccessValidationTypes.FileCannotBeRead, _service.Get<FileAccessValidationTypes>($"ValidateFile?filePathToValidate={file}"));
            }
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void SendTestEmail_TrueWithAnSmtpPeer_FalseWithout()
    {
        // Saves an SMTP server on loopback at the given port without TLS, plus a sender and one
        // recipient.
        void UseSmtpPort(int port)
        {
            using var client = new ConfigurationClient(false);
            var email = client.Configuration.Email;
            email.EmailRecipients = new List<string> { "ops@example.com" };
            email.SenderEmail = "ups@example.com";
            email.ServerConfiguration = new EmailServerConfiguration { SmtpServer = "127.0.0.1", SmtpConnectionType = SmtpConnectionType.None, Port = port };
            client.Save();
        }
        using (var peer = new SmtpPeer())
        {
            UseSmtpPort(peer.Port);
            Assert.True(_service.Get<bool>("SendTestEmail"));
            // The peer must have received the service's test message subject.
            Assert.Contains("Subject: Power Assist Test E-mail", peer.WaitForData());
        }
        // With nothing listening the send fails, and the endpoint returns false rather than an
        // error status, which would make Get throw.
        UseSmtpPort(ServiceFixture.ClosedPort());
        Assert.False(_service.Get<bool>("SendTestEmail"));
    }

    [Fact]
    public void ConfigurationChange_ThatTheSchedulerRefuses_IsLogged()
    {
        // The service writes its diagnostics log to the logs folder under the configuration
        // folder.
        var logFolder = Path.Combine(ConfigurationClient.GetConfigFolder().FullName, ConfigurationClient.LogsFolderName);
        // Counts the message across all diagnostics files. Splitting on the message gives one more
        // part than there are occurrences, so text with two occurrences splits into three parts
        // and counts as 2.
        int Errors() => Directory.GetFiles(logFolder, "PowerAssistDiagnostics*.txt").Sum(f =>
        {
            using var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd().Split("Error while establishing Heartbeat job").Length - 1;
        });
        // The baseline lets the wait look for a new error rather than one left by earlier runs.
        var before = Errors();
        try
        {
            // A heartbeat every 0 seconds: Quartz refuses the trigger.
            _service.ChangeConfiguration(c =>
            {
                c.Configuration.ServerConnection.ClientConnection.ShutdownIfRemotePowerAssistIsOffline = true;
                c.Configuration.ServerConnection.HeartbeatCheckPollRateInSeconds = 0;
            }, _ => Errors() > before);
        }
        finally
        {
            // Turns heartbeat checks back off with a 5-second rate and waits until the YAML shows
            // it.
            _service.ChangeConfiguration(c =>
            {
                c.Configuration.ServerConnection.ClientConnection.ShutdownIfRemotePowerAssistIsOffline = false;
                c.Configuration.ServerConnection.HeartbeatCheckPollRateInSeconds = 5;
            }, s => s.Client.GetStringAsync("ServerConnectionConfigYaml").Result.Contains("heartbeatCheckPollRateInSeconds: 5"));
        }
    }

    [Fact]
    public async Task EventServer_DeliversTheConfigurationChangedEventToAnMqttClient()
    {
        var received = new TaskCompletionSource<(string Topic, string Payload)>();
        // The client subscribes before the save, so the ConfigurationChangedNotify that the save
        // triggers cannot arrive before the handler exists.
        using var client = await ServiceFixture.ConnectEventClientAsync(e =>
        {
            if (e.ApplicationMessage.Topic == nameof(ConfigurationChangedNotify)) received.TrySetResult((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
        });

        using (var configuration = new ConfigurationClient(false))
        {
            // Bumping ConnectionRetryCount makes the saved configuration differ from the current
            // one.
            configuration.Configuration.UpsPolling.ConnectionRetryCount++;
            configuration.Save();
        }

        var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The JSON payload names the component that sent it.
        Assert.Contains("\"Sender\":\"EventServerBackgroundTask\"", message.Payload);
    }

    [Fact]
    public async Task HidMonitoring_WithNoDevice_NotifiesUnableToConnectToUps()
    {
        var received = new TaskCompletionSource<UpsConnectionStatusNotify>();
        // TrySetResult keeps only the first UpsConnectionStatusNotify, and later ones are ignored.
        using var listener = await ServiceFixture.ConnectEventClientAsync(e =>
        {
            if (e.ApplicationMessage.Topic == nameof(UpsConnectionStatusNotify))
                received.TrySetResult(JsonSerializer.Deserialize<UpsConnectionStatusNotify>(e.ApplicationMessage.ConvertPayloadToString()));
        });
        // A client connecting makes the service prepare its monitoring jobs again.
        using var second = await ServiceFixture.ConnectEventClientAsync(_ => { });

        var notice = await received.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // The test expects that first notice to be UnableToConnectToUps.
        Assert.Equal(MessageNotificationType.UnableToConnectToUps, notice.MessageNotificationType);
    }
}
