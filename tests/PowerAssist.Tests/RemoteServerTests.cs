/*
 * Uses the fixture's running service as a remote server. A MonitoringServerClient calls its REST
 * endpoints. The service is then pointed at a closed port and back at itself to check the
 * master-server notice and PingServer.
 */
using System.Text.Json;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.Data.Configuration;
using MQTTnet;
using Ups.MonitoringClient.Eventing.Events.Events;
using Ups.MonitoringClient.Monitoring;
using Xunit;

namespace PowerAssist.Tests;

/// <summary>
/// Shares one ServiceFixture with ServiceTests, and the tests of a collection run one after
/// another.
/// </summary>
[Collection("Service")]
public class RemoteServerTests
{
    private readonly ServiceFixture _service;

    public RemoteServerTests(ServiceFixture service) => _service = service;

    [Fact]
    public async Task MonitoringServerClient_CallsAnotherInstance_AndAFailureIsAResponseNotAThrow()
    {
        using (var client = new MonitoringServerClient("127.0.0.1", 8210, 5))
        {
            var ping = await client.Ping();
            Assert.True(ping.Succeeded && ping.Data);
            var maintenance = await client.IsInMaintenanceModeAsync();
            Assert.True(maintenance.Succeeded);
            Assert.False(maintenance.Data);
            var shutdown = await client.ShutdownConfigAsync();
            Assert.NotNull(shutdown.Data.ShutdownConfig);
            Assert.NotNull((await client.UpsDeviceInformationAsync()).Data);
        }

        // On a port nothing listens on, Ping must return a response with Succeeded false and an
        // error message instead of throwing.
        using var refused = new MonitoringServerClient("127.0.0.1", ServiceFixture.ClosedPort(), 5);
        var response = await refused.Ping();
        Assert.False(response.Succeeded);
        Assert.NotNull(response.Error.ErrorMessage);
    }

    [Fact]
    public async Task CloneMonitoring_ReportsAnUnreachableMaster_AndPingServerFollowsTheMaster()
    {
        var received = new TaskCompletionSource<UpsConnectionStatusNotify>();
        // The listener subscribes before the change so the notice is not missed. Only
        // UnableToConnectToMasterServer completes the task; other connection notices are ignored.
        using var listener = await ServiceFixture.ConnectEventClientAsync(e =>
        {
            if (e.ApplicationMessage.Topic != nameof(UpsConnectionStatusNotify)) return;
            var notice = JsonSerializer.Deserialize<UpsConnectionStatusNotify>(e.ApplicationMessage.ConvertPayloadToString());
            if (notice.MessageNotificationType == MessageNotificationType.UnableToConnectToMasterServer) received.TrySetResult(notice);
        });
        var closedPort = ServiceFixture.ClosedPort();
        try
        {
            // The predicate waits until the YAML endpoint shows the new port, that is, until the
            // service has loaded the change.
            _service.ChangeConfiguration(c =>
            {
                c.Configuration.ServerConnection.ConnectionType = ServerConnectionTypes.FromServer;
                c.Configuration.ServerConnection.ClientConnection.RemoteServerHostName = "127.0.0.1";
                c.Configuration.ServerConnection.ClientConnection.RemoteServerPort = closedPort;
            }, s => s.Client.GetStringAsync("ServerConnectionConfigYaml").Result.Contains($"remoteServerPort: {closedPort}"));

            await received.Task.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.False(_service.Get<bool>("PingServer"));

            // Port 8210 is the fixture's service itself, so the master becomes reachable and
            // PingServer turns true.
            _service.ChangeConfiguration(c => c.Configuration.ServerConnection.ClientConnection.RemoteServerPort = 8210,
                s => s.Client.GetStringAsync("ServerConnectionConfigYaml").Result.Contains("remoteServerPort: 8210"));
            Assert.True(_service.Get<bool>("PingServer"));
        }
        finally
        {
            // Returns to USB monitoring for the other tests in the collection.
            _service.RestoreUsbMonitoring();
        }
    }
}
