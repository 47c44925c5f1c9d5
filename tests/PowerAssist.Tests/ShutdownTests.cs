/*
 * Checks when the monitoring job asks for a system shutdown, and what the shutdown, scheduling,
 * clone and cleanup paths do on the host. ShutdownProbe calls CheckShutdownThresholds directly,
 * and Pass records every UpsSystemShutdownMessage broadcast on Messenger.Default during that call.
 * Other tests read the sudo log written since the test began, start a SecondInstance, or open its
 * SQLite log file. The ServiceFixture is shared through the "Service" collection, so any test that
 * changes its configuration puts it back in a finally block.
 */
using GalaSoft.MvvmLight.Messaging;
using Lorlara.PowerAssist.CommonLib.Security;
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.Contracts.Data.Logs;
using Lorlara.PowerAssist.Contracts.Data.Responses;
using Lorlara.PowerAssist.Data.Configuration;
using Lorlara.PowerAssist.DataManagement.Database;
using Lorlara.PowerAssist.DataManagement.Database.Entities;
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.EmailService.Data;
using Lorlara.PowerAssist.MonitoringService.MessageHub;
using Lorlara.PowerAssist.MonitoringService.Monitoring;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Lorlara.PowerAssist.MonitoringService.SystemUtilities;
using Ups.MonitoringClient.Monitoring;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Xml.Serialization;
using Xunit;
using UpsRow = Lorlara.PowerAssist.DataManagement.Database.Entities.Ups;

namespace PowerAssist.Tests;

/// <summary>
/// Every class in the "Service" collection shares one ServiceFixture, and xUnit does not run tests
/// of one collection in parallel, so configuration changes made here cannot overlap another test in
/// the collection.
/// </summary>
[Collection("Service")]
public class ShutdownTests
{
    private readonly ServiceFixture _service;

    public ShutdownTests(ServiceFixture service) => _service = service;

    /// <summary>
    /// A derived class is the only way these tests reach CheckShutdownThresholds without running
    /// the scheduled job.
    /// </summary>
    private class ShutdownProbe : UpsSnmpMonitoringJob
    {
        public void Check(ConfigurationData configuration, UpsDataCollection upses, IUpsEmailService email, UpsShutdownContext shutdown, IServiceProvider services) => CheckShutdownThresholds(configuration, upses, email, shutdown, services);
    }

    /// <summary>
    /// Each call makes a new 32-hex-digit id, so EventLog queries filtered by that id see only this
    /// test's unit. acPresent defaults to false, which puts the unit on battery unless the caller
    /// asks otherwise.
    /// </summary>
    private static UpsMonitoringContext Ups(ConfigurationData configuration, int remainingCapacity, int runTimeSeconds, bool acPresent = false)
    {
        var id = Guid.NewGuid().ToString("N");
        return new UpsMonitoringContext(id, configuration) { CurrentDeviceInformation = new UpsDeviceInformation { UpsUniqueIdentifier = id, ModelNumber = "Altaria 1500", Status = new UpsStatus { IsAcPresent = acPresent, RemainingCapacityInPercent = remainingCapacity, RunTimeToEmptyInSeconds = runTimeSeconds } } };
    }

    /// <summary>
    /// One monitoring pass over the given units; returns the shutdown messages it sent to the background task.
    /// </summary>
    private List<UpsSystemShutdownMessage> Pass(ConfigurationData configuration, UpsShutdownContext shutdown, params UpsMonitoringContext[] upses)
    {
        // The recipient is a fresh object, so unregistering it removes only this handler from the
        // process-wide messenger.
        var messages = new List<UpsSystemShutdownMessage>();
        var recipient = new object();
        // Only messages sent before Check returns reach the list, because the handler is removed
        // immediately afterwards.
        Messenger.Default.Register<UpsSystemShutdownMessage>(recipient, messages.Add);
        try
        {
            new ShutdownProbe().Check(configuration, new UpsDataCollection { UpsMonitoringContexts = upses.ToList() }, new UpsEmailService(), shutdown, _service.Services);
        }
        finally
        {
            // This runs in finally so that a failing check cannot leave a handler that would
            // collect later tests' messages.
            Messenger.Default.Unregister(recipient);
        }
        return messages;
    }

    /// <summary>
    /// A new UpsShutdownContext per pass means nothing carries over between passes; tests that need
    /// state across passes pass their own context.
    /// </summary>
    private List<UpsSystemShutdownMessage> Pass(ConfigurationData configuration, params UpsMonitoringContext[] upses) => Pass(configuration, new UpsShutdownContext(), upses);

    /// <summary>
    /// The thresholds are 50 %, 10 minutes and a 3-minute delay; the first test traces how each one
    /// is compared.
    /// </summary>
    private static ConfigurationData Shutdown(ShutdownType type, bool allUpses = false)
    {
        var configuration = new ConfigurationData();
        configuration.Shutdown = new ShutdownConfigItem { ShutdownType = type, BatteryCapacityPercent = 50, BatteryTimeRemainingMinutes = 10, AfterXMinutes = 3, ShutdownIfAllUpsLosesPower = allUpses };
        return configuration;
    }

    [Fact]
    public void EachShutdownType_ShutsDownOnlyPastItsOwnThreshold()
    {
        // 50 % against a 50 % threshold sends nothing and 49 % sends one message, so capacity must
        // fall strictly below the threshold. The message has no delay.
        Assert.Empty(Pass(Shutdown(ShutdownType.BatteryCapacity), Ups(new ConfigurationData(), 50, 3600)));
        Assert.Equal(0, Assert.Single(Pass(Shutdown(ShutdownType.BatteryCapacity), Ups(new ConfigurationData(), 49, 3600))).ShutdownTimeDelayInSeconds);
        // 600 s equals the 10-minute limit and sends nothing, while 599 s sends one message, so
        // run time must also fall strictly below.
        Assert.Empty(Pass(Shutdown(ShutdownType.BatteryTimeRemaining), Ups(new ConfigurationData(), 90, 600)));
        Assert.Single(Pass(Shutdown(ShutdownType.BatteryTimeRemaining), Ups(new ConfigurationData(), 90, 599)));
        // With AfterXMinutes set to 3, the message carries a delay of 3 × 60 = 180 seconds.
        Assert.Equal(180, Assert.Single(Pass(Shutdown(ShutdownType.AfterXMinutes), Ups(new ConfigurationData(), 90, 3600))).ShutdownTimeDelayInSeconds);
        var immediately = Assert.Single(Pass(Shutdown(ShutdownType.Immediately), Ups(new ConfigurationData(), 90, 3600)));
        Assert.Equal((false, 0), (immediately.CancelShutdown, immediately.ShutdownTimeDelayInSeconds));
    }

    [Fact]
    public void ShutdownIfAllUpsLosesPower_WaitsForEveryUnit_OtherwiseOneIsEnough()
    {
        var config = new ConfigurationData();
        // With ShutdownIfAllUpsLosesPower set, one unit with AC present is enough to block the
        // shutdown. Two units on battery still produce a single message, not one per unit.
        Assert.Empty(Pass(Shutdown(ShutdownType.Immediately, true), Ups(config, 90, 3600), Ups(config, 90, 3600, acPresent: true)));
        Assert.Single(Pass(Shutdown(ShutdownType.Immediately, true), Ups(config, 90, 3600), Ups(config, 90, 3600)));
        Assert.Single(Pass(Shutdown(ShutdownType.Immediately), Ups(config, 90, 3600), Ups(config, 90, 3600, acPresent: true)));
    }

    [Fact]
    public void OnBattery_LogsTheEventAndEmailsAfterTheDelay_AndAcReturningCancels()
    {
        // The peer answers a single SMTP session on its own loopback port.
        var peer = new SmtpPeer();
        var config = Shutdown(ShutdownType.BatteryCapacity);
        config.Email.EmailRecipients = new List<string> { "ops@example.com" };
        config.Email.SenderEmail = "ups@example.com";
        config.Email.ServerConfiguration = new EmailServerConfiguration { SmtpServer = "127.0.0.1", SmtpConnectionType = SmtpConnectionType.None, Port = peer.Port };
        config.Email.EnableEmailAlertUpsOnBattery = true;
        // The delay is two polling intervals. The first pass only logs the on-battery event
        // (peer.Data stays null), and the test expects the e-mail by the second pass made with the
        // same shutdown context.
        config.Email.DelayInSecondsBeforeSendingEmail = 2 * config.UpsPolling.StatusPollingIntervalInSeconds;
        var ups = Ups(config, 90, 3600);
        // This context is reused by every pass below, so the on-battery state seen in one pass is
        // known in the next.
        var shutdown = new UpsShutdownContext();

        Assert.Empty(Pass(config, shutdown, ups));
        Assert.Contains("No AC Detected - UPS on Battery Power", _service.Get<List<EventLogItem>>($"EventLog?upsUniqueIdentifier={ups.UpsUniqueIdentifier}").Select(e => e.Message));
        Assert.Null(peer.Data);
        Pass(config, shutdown, ups);
        // WaitForData blocks for up to 10 s while the session finishes.
        Assert.Contains("Subject: Alert - UPS is Operating On Battery Power", peer.WaitForData());
        // The peer takes one message; closed, the "restored" e-mail fails at once.
        peer.Dispose();

        // At 90 % the capacity never crossed the threshold, yet AC returning still sends one
        // message with CancelShutdown set.
        ups.CurrentDeviceInformation.Status.IsAcPresent = true;
        Assert.True(Assert.Single(Pass(config, shutdown, ups)).CancelShutdown);
        Assert.Contains("AC Power Restored", _service.Get<List<EventLogItem>>($"EventLog?upsUniqueIdentifier={ups.UpsUniqueIdentifier}").Select(e => e.Message));
    }

    [Fact]
    public void MaintenanceMode_LocalOrOnTheMaster_LogsTheBypassAndSendsNoShutdown()
    {
        // The local maintenance flag stops the Immediately shutdown. The bypass is written to the
        // event log instead.
        var local = Shutdown(ShutdownType.Immediately);
        local.Shutdown.MaintenanceModeActive = true;
        var ups = Ups(local, 90, 3600);
        Assert.Empty(Pass(local, ups));
        Assert.Contains("Initiated shutdown is bypassed -- system is in Maintenance Mode", _service.Get<List<EventLogItem>>($"EventLog?upsUniqueIdentifier={ups.UpsUniqueIdentifier}").Select(e => e.Message));

        // This configuration takes its data from a server at 127.0.0.1. While that server is not
        // in maintenance, one shutdown message is sent.
        var clone = Shutdown(ShutdownType.Immediately);
        clone.ServerConnection.ConnectionType = ServerConnectionTypes.FromServer;
        clone.ServerConnection.ClientConnection.RemoteServerHostName = "127.0.0.1";
        clone.ServerConnection.ClientConnection.RemoteServerPort = 8210;
        Assert.Single(Pass(clone, Ups(clone, 90, 3600)));
        // The shared service is put into maintenance, and the passed check reads its
        // InMaintenanceMode endpoint. The same clone configuration then sends no message.
        _service.ChangeConfiguration(c => c.Configuration.Shutdown.MaintenanceModeActive = true, s => s.Get<bool>("InMaintenanceMode"));
        try
        {
            Assert.Empty(Pass(clone, Ups(clone, 90, 3600)));
        }
        finally
        {
            // Maintenance is switched off again in finally so the later tests in the collection
            // see normal shutdown behaviour.
            _service.ChangeConfiguration(c => c.Configuration.Shutdown.MaintenanceModeActive = false, s => !s.Get<bool>("InMaintenanceMode"));
        }
    }

    [Fact]
    public void SystemShutdownHelper_RunsTheOsCommandOrTheScript_UnlessTheIgnoreFlagIsSet()
    {
        // Only the sudo log text appended after this length is checked, so entries from earlier
        // tests do not match.
        var before = TestEnvironment.ReadSudoLog().Length;
        var flag = Path.Combine(ConfigurationClient.GetConfigFolder().FullName, "IgnorePowerAssistShutdown.flag");
        File.WriteAllText(flag, "");
        try
        {
            new SystemShutdownHelper().Shutdown(0, false, null);
        }
        finally
        {
            File.Delete(flag);
        }

        var helper = new SystemShutdownHelper();
        // 120 seconds becomes "shutdown -h +2", a delay in whole minutes.
        helper.Shutdown(120, false, null);
        ServiceFixture.WaitUntil(() => TestEnvironment.ReadSudoLog()[before..].Contains("shutdown -h +2"), TimeSpan.FromSeconds(10));
        helper.CancelShutdown();
        ServiceFixture.WaitUntil(() => TestEnvironment.ReadSudoLog()[before..].Contains("shutdown -c"), TimeSpan.FromSeconds(10));
        Assert.DoesNotContain("shutdown -h now", TestEnvironment.ReadSudoLog()[before..]);
        // Less than a minute is rounded up, not down to an immediate shutdown.
        helper.Shutdown(30, false, null);
        ServiceFixture.WaitUntil(() => TestEnvironment.ReadSudoLog()[before..].Contains("shutdown -h +1"), TimeSpan.FromSeconds(10));
        helper.CancelShutdown();

        // GetTempFileName creates the file, so it is deleted here. From now on, its existence
        // shows that the script has run.
        var marker = Path.GetTempFileName();
        File.Delete(marker);
        var script = marker + ".sh";
        File.WriteAllText(script, $"touch {marker}\n");
        // The script must be executable before it can run as the shutdown action; SetUnixFileMode
        // works only on Unix.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // A cancelled scripted shutdown does not run its script.
        helper.Shutdown(1, true, script);
        helper.CancelShutdown();
        // Two seconds is past the 1-second delay, so a script that had not been cancelled would
        // have created the marker by now.
        Thread.Sleep(2000);
        Assert.False(File.Exists(marker));
        // With no delay and no cancel, the script runs and creates the marker.
        helper.Shutdown(0, true, script);
        ServiceFixture.WaitUntil(() => File.Exists(marker), TimeSpan.FromSeconds(10));
        File.Delete(marker);
        File.Delete(script);
    }

    [Fact]
    public void CloneMonitoring_MirrorsTheMaster_AndShutsDownWhenTheMasterStaysOffline()
    {
        var before = TestEnvironment.ReadSudoLog().Length;
        // The shared service switches to SNMP on two hosts with the community encrypted, as the
        // saved configuration holds it. The passed check waits until both units from the expected
        // manufacturer are listed.
        _service.ChangeConfiguration(c =>
        {
            c.Configuration.ServerConnection.ConnectionType = ServerConnectionTypes.FromSnmp;
            c.Configuration.ServerConnection.SnmpConnection.SnmpUpses = new[] { "127.0.0.1", "127.0.0.2" }.Select(h => new SnmpUpsConfigItem { HostName = h, Port = 1161, V1V2Connection = new SnmpV1V2ConnectionConfigItem { PublicCommunityString = UpsRsa.Encrypt("public") } }).ToList();
        }, s => s.Get<List<UpsDeviceInformation>>("").Count(u => u.Manufacturer == "Altaria") == 2);
        try
        {
            // The second instance acts as a clone. It polls and checks the heartbeat every second
            // and shuts down once the server has been offline for more than 1 second. using
            // disposes it even when an assertion fails.
            using var clone = new SecondInstance(c =>
            {
                c.UpsPolling.StatusPollingIntervalInSeconds = 1;
                c.ServerConnection.ConnectionType = ServerConnectionTypes.FromServer;
                c.ServerConnection.HeartbeatCheckPollRateInSeconds = 1;
                c.ServerConnection.ClientConnection.RemoteServerHostName = "127.0.0.1";
                c.ServerConnection.ClientConnection.RemoteServerPort = 8210;
                c.ServerConnection.ClientConnection.ShutdownIfRemotePowerAssistIsOffline = true;
                c.ServerConnection.ClientConnection.RemotePowerAssistOfflineMaxTimeInSeconds = 1;
            });
            var mirrored = new List<UpsDeviceInformation>();
            // The assignment inside the lambda keeps the last list fetched, so the assertions
            // below inspect what satisfied the wait.
            ServiceFixture.WaitUntil(() => (mirrored = clone.Get<List<UpsDeviceInformation>>("")).Count == 2, TimeSpan.FromSeconds(30));
            // Mirrored units keep the master's ids, which are the SNMP host names; Order sorts
            // them before the comparison.
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, mirrored.Select(u => u.UpsUniqueIdentifier).Order());
            Assert.All(mirrored, u => Assert.Equal(("Altaria 1500", (int)UpsDeviceConnectionTypes.Network), (u.ModelNumber, u.ConnectionTypeId)));
            ServiceFixture.WaitUntil(() => clone.Get<List<DataLogItem>>("DataLog?upsUniqueIdentifier=127.0.0.1").Count > 0, TimeSpan.FromSeconds(10));
            Assert.True(clone.Get<bool>("PingServer"));
            Assert.True(clone.Get<ShutdownConfigResponse>("ShutdownConfig").MultipleUpses);
            // While the master answers, the clone must not have requested any shutdown.
            Assert.DoesNotContain("shutdown", TestEnvironment.ReadSudoLog()[before..]);

            // Pointing the clone at a closed port makes the master unreachable. The clone's unit
            // list then empties, and a "shutdown -h +1" appears.
            clone.ChangeConfiguration(c => c.ServerConnection.ClientConnection.RemoteServerPort = ServiceFixture.ClosedPort());
            ServiceFixture.WaitUntil(() => clone.Get<List<UpsDeviceInformation>>("").Count == 0, TimeSpan.FromSeconds(30));
            ServiceFixture.WaitUntil(() => TestEnvironment.ReadSudoLog()[before..].Contains("shutdown -h +1"), TimeSpan.FromSeconds(30));
        }
        finally
        {
            // The shared service goes back to USB monitoring whether or not the test passed.
            _service.RestoreUsbMonitoring();
        }
    }

    [Fact]
    public void ScheduledShutdown_ShutsDownAtItsMinute_AndDisablesADayThatDoesNotRepeat()
    {
        var before = TestEnvironment.ReadSudoLog().Length;
        // The cron fires at the start of this minute: 15 to 75 seconds from now.
        var at = DateTime.Now.AddSeconds(75);
        using var instance = new SecondInstance(c =>
        {
            // DaysOfWeek is indexed by the DayOfWeek enum value, where Sunday is 0, taken from the
            // target time itself so that a run near midnight picks the right day.
            var day = c.ScheduledShutdown.DaysOfWeek[(int)at.DayOfWeek];
            (day.Enabled, day.RepeatEnabled, day.Hours, day.Minutes) = (true, false, (short)at.Hour, (short)at.Minute);
        });

        // Ninety seconds covers the latest firing at 75 s plus a margin.
        ServiceFixture.WaitUntil(() => TestEnvironment.ReadSudoLog()[before..].Contains("shutdown -h +1"), TimeSpan.FromSeconds(90));
        ServiceFixture.WaitUntil(() =>
        {
            // The saved XML file is opened and deserialized again on every poll, and each stream
            // is disposed before the next attempt.
            using var file = File.OpenRead(Path.Combine(SecondInstance.ConfigFolder, "PowerAssist-config.xml"));
            return !((ConfigurationData)new XmlSerializer(typeof(ConfigurationData)).Deserialize(file)).ScheduledShutdown.DaysOfWeek[(int)at.DayOfWeek].Enabled;
        }, TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void LogCleanupJob_DeletesRowsOlderThanTheRetention_AndKeepsNewerOnes()
    {
        // The instance runs with its default configuration. Its log database sits in
        // SecondInstance.ConfigFolder.
        using var instance = new SecondInstance(_ => { });
        // A separate container with its own context opens the same SQLite file, so the test can
        // seed and inspect rows directly.
        var services = new ServiceCollection().AddDbContext<PowerAssistDbContext>(o => o.UseSqlite($"data source={Path.Combine(SecondInstance.ConfigFolder, "PowerAssistLogs.db")}")).BuildServiceProvider();
        // Four hundred days back is the age the test expects to be past the retention.
        var old = DateTime.Now.AddDays(-400);
        using (var scope = services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PowerAssistDbContext>();
            // Unit "old" was last connected 400 days ago and holds only an old reading, so the
            // whole row is expected to disappear.
            db.Ups.Add(new UpsRow { UniqueIdentifier = "old", LastConnectedTimestamp = old, Reading = { new Reading { ReadingTypeId = 1, InitialReadingTimestamp = old, LatestReadingTimestamp = old, Value = "1" } } });
            // Unit "new" stays, but its old reading and old event should be removed while the
            // current ones remain.
            db.Ups.Add(new UpsRow
            {
                UniqueIdentifier = "new", LastConnectedTimestamp = DateTime.Now,
                Reading = { new Reading { ReadingTypeId = 1, InitialReadingTimestamp = old, LatestReadingTimestamp = old, Value = "1" }, new Reading { ReadingTypeId = 1, InitialReadingTimestamp = DateTime.Now, LatestReadingTimestamp = DateTime.Now, Value = "2" } },
                Event = { new Event { EventTypeId = 1, Timestamp = old, Note = "old" }, new Event { EventTypeId = 1, Timestamp = DateTime.Now, Note = "new" } }
            });
            db.SaveChanges();
        }

        // Rebuilding the jobs runs the cleanup at once.
        instance.ChangeConfiguration(c => c.UpsPolling.ConnectionRetryCount++);
        // Each poll uses a new scope and context, so no earlier context's tracked entities affect
        // the query.
        ServiceFixture.WaitUntil(() =>
        {
            using var scope = services.CreateScope();
            return !scope.ServiceProvider.GetRequiredService<PowerAssistDbContext>().Ups.Any(u => u.UniqueIdentifier == "old");
        }, TimeSpan.FromSeconds(20));
        using (var scope = services.CreateScope())
        {
            // The Include calls load both collections, so Single can prove that exactly one row of
            // each survived.
            var kept = scope.ServiceProvider.GetRequiredService<PowerAssistDbContext>().Ups.Include(u => u.Reading).Include(u => u.Event).Single(u => u.UniqueIdentifier == "new");
            Assert.Equal("2", Assert.Single(kept.Reading).Value);
            Assert.Equal("new", Assert.Single(kept.Event).Note);
        }
    }
}
