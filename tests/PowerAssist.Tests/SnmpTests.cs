using System.Diagnostics;
using System.Net.Http.Json;
using Lorlara.PowerAssist.CommonLib.Security;
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.Contracts.Data.Requests;
using Lorlara.PowerAssist.Contracts.Data.Ups;
using Lorlara.PowerAssist.Data.Configuration;
using Lorlara.PowerAssist.DataManagement.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace PowerAssist.Tests;

/// <summary>
/// Against the snmpd stand-ins (stubs/snmpd/ups.conf) that README's test command starts on
/// 127.0.0.1:1161 and 127.0.0.2:1161.
/// </summary>
[Collection("Service")]
public class SnmpTests
{
    /// <summary>
    /// These are the two agent values the tests overwrite as integers through SnmpSet.
    /// </summary>
    public const string OutputSource = ".1.3.6.1.2.1.33.1.4.1.0", ChargeRemaining = ".1.3.6.1.2.1.33.1.2.4.0";
    private readonly ServiceFixture _service;

    public SnmpTests(ServiceFixture service) => _service = service;

    internal static void SnmpSet(string host, string oid, int value)
    {
        // Calls the snmpset tool with SNMP v2c and the "private" community to write an integer
        // ("i"). A nonzero exit code fails the calling test.
        using var set = Process.Start(new ProcessStartInfo("snmpset", $"-v2c -c private {host}:1161 {oid} i {value}") { RedirectStandardOutput = true });
        set.WaitForExit();
        Assert.Equal(0, set.ExitCode);
    }

    [Fact]
    public void SnmpMonitoring_ShowsTheStandIn_AndOnBatteryBelowTheThresholdShutsDownUntilAcReturns()
    {
        var sudoBefore = TestEnvironment.ReadSudoLog().Length;
        try
        {
            // Polling every second with a 50 % capacity threshold keeps the waits below short. The
            // passed check waits until a unit from the expected manufacturer is listed.
            _service.ChangeConfiguration(c =>
            {
                c.Configuration.ServerConnection.ConnectionType = ServerConnectionTypes.FromSnmp;
                c.Configuration.ServerConnection.SnmpConnection.SnmpUpses = new List<SnmpUpsConfigItem> { new() { HostName = "127.0.0.1", Port = 1161, V1V2Connection = new SnmpV1V2ConnectionConfigItem { PublicCommunityString = UpsRsa.Encrypt("public") } } };
                c.Configuration.UpsPolling.StatusPollingIntervalInSeconds = 1;
                c.Configuration.Shutdown.ShutdownType = ShutdownType.BatteryCapacity;
                c.Configuration.Shutdown.BatteryCapacityPercent = 50;
            }, s => s.Get<List<UpsDeviceInformation>>("").Any(u => u.Manufacturer == "Altaria"));

            var ups = Assert.Single(_service.Get<List<UpsDeviceInformation>>(""));
            // The unit id is the host name, and the first configured host gets discovery index 1.
            Assert.Equal(("127.0.0.1", 1, "Altaria 1500", "ALT-0001", "2.1"), (ups.UpsUniqueIdentifier, ups.UpsDiscoveredOrderIdx, ups.ModelNumber, ups.SerialNumber, ups.Version));
            Assert.Equal((UpsStatus.OutputSourceTypes.Normal, true, 2400, 100, 25, false), (ups.Status.OutputSource, ups.Status.IsAcPresent, ups.Status.RunTimeToEmptyInSeconds, ups.Status.RemainingCapacityInPercent, ups.Status.PercentLoad, ups.Status.FullyDischarged));
            // The voltage is compared to three decimal places.
            Assert.Equal(13.6, ups.Status.BatteryVoltage.Value, 3);
            // Readings for the unit must already be stored in the service's database.
            using (var scope = _service.Services.CreateScope())
                Assert.NotEmpty(scope.ServiceProvider.GetRequiredService<PowerAssistDbContext>().Ups.Include(u => u.Reading).Single(u => u.UniqueIdentifier == "127.0.0.1").Reading);

            // Charge 40 is below the 50 % threshold. With the output source set to 5, the test
            // expects an immediate "shutdown -h now" and a unit reported without AC.
            SnmpSet("127.0.0.1", ChargeRemaining, 40);
            SnmpSet("127.0.0.1", OutputSource, 5);
            ServiceFixture.WaitUntil(() => TestEnvironment.ReadSudoLog()[sudoBefore..].Contains("shutdown -h now"), TimeSpan.FromSeconds(20));
            Assert.False(Assert.Single(_service.Get<List<UpsDeviceInformation>>("")).Status.IsAcPresent);

            // Setting the output source back to 3 is expected to cancel the pending shutdown.
            SnmpSet("127.0.0.1", OutputSource, 3);
            ServiceFixture.WaitUntil(() => TestEnvironment.ReadSudoLog()[sudoBefore..].Contains("shutdown -c"), TimeSpan.FromSeconds(20));
        }
        finally
        {
            // Both agent values are reset here, so later tests start from full charge even if an
            // assertion failed.
            SnmpSet("127.0.0.1", OutputSource, 3);
            SnmpSet("127.0.0.1", ChargeRemaining, 100);
            _service.RestoreUsbMonitoring();
        }
    }

    [Fact]
    public void DiscoverSnmpUpses_FindsTheStandIns_AndSavesThemWithTheCommunityEncrypted()
    {
        // The range covers three addresses, but only two answer, and the results are expected in
        // address order. The community is sent in plain text.
        var request = new SnmpDiscoveryRequest { BeginIpAddress = "127.0.0.1", EndIpAddress = "127.0.0.3" };
        request.SnmpConfiguration.Port = 1161;
        request.SnmpConfiguration.V1V2Connection.PublicCommunityString = "public";

        var found = _service.Client.PostAsJsonAsync("DiscoverSnmpUpses", request).Result.Content.ReadFromJsonAsync<List<UpsSnmpDiscoveredItem>>().Result;

        Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, found.Select(f => f.IpAddress));
        Assert.All(found, f => Assert.Equal(("Altaria 1500", "ALT-0001"), (f.Model, f.SerialNumber)));
        // The saved configuration is read back to check what discovery stored.
        using var client = new ConfigurationClient(false);
        var saved = client.Configuration.ServerConnection.SnmpConnection.SnmpUpses;
        Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, saved.Select(u => u.HostName));
        Assert.All(saved, u => Assert.Equal((1161, "public"), (u.Port, UpsRsa.Decrypt(u.V1V2Connection.PublicCommunityString))));
        // The stored community decrypts to "public" but is not saved as the plain text.
        Assert.NotEqual("public", saved[0].V1V2Connection.PublicCommunityString);
    }

    [Fact]
    public void TestSnmpConnection_TrueWithTheCommunity_FalseWithAWrongOne()
    {
        // This endpoint takes the community in plain text, not encrypted as saved items hold it. A
        // wrong community makes it return false.
        var item = new SnmpUpsConfigItem { HostName = "127.0.0.1", Port = 1161, V1V2Connection = new SnmpV1V2ConnectionConfigItem { PublicCommunityString = "public" } };
        Assert.True(_service.Client.PostAsJsonAsync("TestSnmpConnection", item).Result.Content.ReadFromJsonAsync<bool>().Result);
        item.V1V2Connection.PublicCommunityString = "wrong";
        Assert.False(_service.Client.PostAsJsonAsync("TestSnmpConnection", item).Result.Content.ReadFromJsonAsync<bool>().Result);
    }
}
