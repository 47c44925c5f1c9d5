/*
 * Checks that UpsHidProcessor.GetUpsInformation turns the raw feature reports of a fake HID device
 * into UPS status values. Usage items describe each report's byte layout, and the assertions trace
 * those bytes through parsing, scaling and the final change of the output source.
 */
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.HidProcessor.Data;
using Lorlara.PowerAssist.HidProcessor.Processor;
using Xunit;

namespace PowerAssist.Tests;

public class HidProcessorTests
{
    /// <summary>
    /// Builds a usage item for one field, and a parent of 0 means no parent collection. Byte index
    /// 0 holds the report ID, so data fields start at byte 1.
    /// </summary>
    private static UpsHidUsageItem Usage(uint id, uint bits, int byteIndex, int bitIndex = 0, uint parent = 0) => new()
    {
        Ids = new List<uint> { id },
        ParentIds = parent == 0 ? new List<uint>() : new List<uint> { parent },
        ElementNumberOfBits = bits,
        ByteIndex = byteIndex,
        BitIndex = bitIndex,
    };

    [Fact]
    public void GetUpsInformation_ParsesFeatureReports_ThroughParsersCustomSettersAndRefineValues()
    {
        var device = new FakeHidDevice();
        // Report 1: status bits (AC present = 0, charging = 1), output source (Normal) and remaining capacity.
        device.FeatureReports[1] = new byte[] { 1, 0b0000_0010, 0, 87 };
        // Report 2: runtime to empty (16 bits) and battery voltage (0.1 V steps).
        device.FeatureReports[2] = new byte[] { 2, 0x2C, 0x01, 138, 0 };
        // Report 3: input voltage of one phase, under the input collection.
        device.FeatureReports[3] = new byte[] { 3, 0x60, 0x09 };
        // Report 4: delay before reboot as a 32-bit field.
        device.FeatureReports[4] = new byte[] { 4, 0x2C, 0x01, 0, 0 };
        var upsHidDevice = new UpsHidDevice(1, device);
        // Byte 1 carries two one-bit fields: 0b10 puts 0 in bit 0 and 1 in bit 1.
        upsHidDevice.Reports.Add(new UpsHidReportItem { Id = 1, Usages = { Usage(0x8500d0, 1, 1, 0), Usage(0x850044, 1, 1, 1), Usage(0x840091, 8, 2), Usage(0x850066, 8, 3) } });
        upsHidDevice.Reports.Add(new UpsHidReportItem { Id = 2, Usages = { Usage(0x850068, 16, 1), Usage(0x840030, 16, 3, parent: 0x840024) } });
        // This is the same usage ID as in report 2, told apart only by its parent.
        upsHidDevice.Reports.Add(new UpsHidReportItem { Id = 3, Usages = { Usage(0x840030, 16, 1, parent: 0x84001A) } });
        upsHidDevice.Reports.Add(new UpsHidReportItem { Id = 4, Usages = { Usage(0x840055, 32, 1) } });

        var info = UpsHidProcessor.GetUpsInformation(upsHidDevice, 1);

        Assert.Equal("SN123", info.UpsUniqueIdentifier);
        Assert.Equal("Altaria", info.Manufacturer);
        Assert.Equal("Pro 1500", info.ModelNumber);
        Assert.False(info.Status.IsAcPresent);
        Assert.True(info.Status.IsCharging);
        Assert.Equal(87, info.Status.RemainingCapacityInPercent);
        // Bytes 0x2C, 0x01 read low byte first give 0x012C = 300, and report 4 pads the same value
        // to 32 bits.
        Assert.Equal(300, info.Status.RunTimeToEmptyInSeconds);
        Assert.Equal(300, info.Status.DelayBeforeRebootInSeconds);
        // 138 in 0.1 V steps is 13.8 V.
        Assert.Equal(13.8, info.Status.BatteryVoltage!.Value, 3);
        // Report 3's bytes 0x60, 0x09 give 0x0960 = 2400, which comes back as 240.0.
        Assert.Equal(240.0, Assert.Single(info.Status.InputVoltages.Voltages)!.Value, 3);
        // No AC: RefineValues turns the reported Normal source into Battery.
        Assert.Equal(UpsStatus.OutputSourceTypes.Battery, info.Status.OutputSource);
    }
}
