/*
 * Integration tests run the service in wireless mode against local card processes. Each Card
 * writes a JSON device file to the temp folder and starts the WirelessCard executable on a
 * loopback port with that file. It then waits until the card answers, and disposal kills the
 * process and deletes the file. The tests reconfigure the shared service through the fixture and
 * check its HTTP endpoints, and the monitoring test restores USB monitoring when it finishes.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.Contracts.Data.Logs;
using Lorlara.PowerAssist.Contracts.Data.Requests;
using Lorlara.PowerAssist.Data.Configuration;
using Ups.MonitoringClient.Monitoring;
using Xunit;

namespace PowerAssist.Tests;

/// <summary>
/// Tests in one xUnit collection share the ServiceFixture and run one after another, so they never
/// change the service's configuration at the same time.
/// </summary>
[Collection("Service")]
public class WirelessTests
{
    private readonly ServiceFixture _service;

    public WirelessTests(ServiceFixture service) => _service = service;

    /// <summary>
    /// The wireless card stand-in (stubs/WirelessCard) on a loopback port, reporting the UPS in its file.
    /// </summary>
    private sealed class Card : IDisposable
    {
        private readonly Process _process;

        public Card(int port, int clockOffsetSeconds = 0)
        {
            Host = $"127.0.0.1:{port}";
            // The first status is written before the process starts, so the file already exists
            // when the card first reads it.
            Write(new UpsStatus { IsAcPresent = true, RemainingCapacityInPercent = 100, RunTimeToEmptyInSeconds = 1800, BatteryVoltage = 13.5 });
            _process = ServiceFixture.StartService(Path.Combine(AppContext.BaseDirectory, "WirelessCard"), port.ToString(), File, clockOffsetSeconds.ToString());
            // The constructor blocks for up to 20 seconds until a device-information request
            // succeeds, so a returned Card is ready to answer.
            ServiceFixture.WaitUntil(() => WirelessServerClientPool.GetClient(Host).UpsDeviceInformationAsync().Result.Succeeded, TimeSpan.FromSeconds(20));
        }

        public string Host { get; }

        private string File => Path.Combine(Path.GetTempPath(), $"wireless-card-{Host.Replace(':', '-')}.json");

        /// <summary>
        /// The identifier is WL- plus Host, which the tests use to find this card's data log. Web
        /// defaults serialize property names in camelCase.
        /// </summary>
        public void Write(UpsStatus status) => System.IO.File.WriteAllText(File, JsonSerializer.Serialize(new UpsDeviceInformation { UpsUniqueIdentifier = $"WL-{Host}", Manufacturer = "Altaria", ModelNumber = "Altaria 1000 Wireless", Status = status }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));

        public void Dispose()
        {
            // The process is waited on after Kill so it has exited before its file is deleted.
            _process.Kill();
            _process.WaitForExit();
            System.IO.File.Delete(File);
        }
    }

    [Fact]
    public void WirelessMonitoring_ReadsTheCard_PlacesAnUnreachableHost_AndSetsAClockThatIsOff()
    {
        // The card's clock starts an hour behind, and the test later expects it within 10 seconds
        // of UTC.
        using var card = new Card(8301, clockOffsetSeconds: -3600);
        // Nothing listens on this port, so this host never answers.
        var unreachable = $"127.0.0.1:{ServiceFixture.ClosedPort()}";
        try
        {
            // The second lambda is the state waited for after the change: both hosts are listed.
            _service.ChangeConfiguration(c =>
            {
                c.Configuration.ServerConnection.ConnectionType = ServerConnectionTypes.FromWireless;
                c.Configuration.ServerConnection.WirelessConnection.HostNames = new List<string> { card.Host, unreachable };
                c.Configuration.UpsPolling.StatusPollingIntervalInSeconds = 1;
            }, s => s.Get<List<UpsDeviceInformation>>("").Count == 2);

            var upses = _service.Get<List<UpsDeviceInformation>>("");
            // The card takes order index 1 and is communicating.
            Assert.Equal(($"WL-{card.Host}", 1, "Altaria 1000 Wireless", true, false), (upses[0].UpsUniqueIdentifier, upses[0].UpsDiscoveredOrderIdx, upses[0].ModelNumber, upses[0].Status.IsAcPresent, upses[0].UpsNotCommunicating));
            // The silent host is still listed, with its host string as identifier, index 2, and
            // marked not communicating.
            Assert.Equal((unreachable, 2, true), (upses[1].UpsUniqueIdentifier, upses[1].UpsDiscoveredOrderIdx, upses[1].UpsNotCommunicating));
            // A log entry for the card shows that polling, set to every second, has stored data.
            ServiceFixture.WaitUntil(() => _service.Get<List<DataLogItem>>($"DataLog?upsUniqueIdentifier=WL-{card.Host}").Count > 0, TimeSpan.FromSeconds(10));
            var clock = DateTimeOffset.Parse(WirelessServerClientPool.GetClient(card.Host).GetDateTime().Result.Data.DateTime);
            Assert.True(Math.Abs((DateTimeOffset.UtcNow - clock).TotalSeconds) < 10);

            card.Write(new UpsStatus { IsAcPresent = false, RemainingCapacityInPercent = 90, RunTimeToEmptyInSeconds = 1700, BatteryVoltage = 13.1 });
            // The service must pick up the loss of AC power through polling within 10 seconds.
            ServiceFixture.WaitUntil(() => _service.Get<List<UpsDeviceInformation>>("")[0].Status.IsAcPresent == false, TimeSpan.FromSeconds(10));
        }
        finally
        {
            // This runs even when an assertion fails, so the wireless configuration is not left in
            // place for later tests.
            _service.RestoreUsbMonitoring();
        }
    }

    [Fact]
    public void DiscoverWirelessUpses_FindsTheCardsOverSsdp_AndSavesThem()
    {
        using var first = new Card(8301);
        using var second = new Card(8302);

        var found = _service.Get<List<string>>("DiscoverWirelessUpses");

        // Discovery is expected to list both cards in port order and to save that list as the
        // configured host names.
        Assert.Equal(new[] { first.Host, second.Host }, found);
        using var client = new ConfigurationClient(false);
        Assert.Equal(found, client.Configuration.ServerConnection.WirelessConnection.HostNames);
    }

    [Fact]
    public void TestWirelessConnection_TrueForACard_FalseWithoutOne()
    {
        using var card = new Card(8301);
        // The endpoint's response body is a JSON boolean.
        Assert.True(_service.Client.PostAsJsonAsync("TestWirelessConnection", new TestWirelessConnectionRequest { HostName = card.Host }).Result.Content.ReadFromJsonAsync<bool>().Result);
        Assert.False(_service.Client.PostAsJsonAsync("TestWirelessConnection", new TestWirelessConnectionRequest { HostName = $"127.0.0.1:{ServiceFixture.ClosedPort()}" }).Result.Content.ReadFromJsonAsync<bool>().Result);
    }
}
