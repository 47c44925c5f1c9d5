/*
 * Provides an in-memory HidDevice and HidStream. The device reports fixed identity strings and IDs
 * and opens a stream whose GetFeature answers from the device's FeatureReports dictionary. Every
 * other stream operation throws NotSupportedException.
 */
using HidSharp;

namespace PowerAssist.Tests;

public sealed class FakeHidDevice : HidDevice
{
    /// <summary>
    /// Keyed by report ID. Each value is the whole report as returned, and its first byte lands
    /// where the caller put the ID.
    /// </summary>
    public Dictionary<byte, byte[]> FeatureReports { get; } = new();
    public override string DevicePath => "/dev/hidraw-fake";
    public override int ProductID => 1;
    public override int ReleaseNumberBcd => 0x0100;
    public override int VendorID => 0x10af;
    public override string GetFileSystemName() => DevicePath;
    public override string GetManufacturer(GetStringFlags flags) => "Altaria ";
    public override string GetProductName(GetStringFlags flags) => " Pro 1500";
    public override string GetSerialNumber(GetStringFlags flags) => "SN123";
    public override string GetFriendlyName() => "Pro 1500";
    public override int GetMaxInputReportLength() => 0;
    public override int GetMaxOutputReportLength() => 0;
    public override int GetMaxFeatureReportLength() => 8;
    public override bool HasImplementationDetail(Guid detail) => false;
    protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new FakeHidStream(this);
}

public sealed class FakeHidStream : HidStream
{
    private readonly FakeHidDevice _device;

    public FakeHidStream(FakeHidDevice device) : base(device) => _device = device;

    public override void GetFeature(byte[] buffer, int offset, int count)
    {
        // The caller puts the report ID in the first byte, and an ID with no entry throws
        // KeyNotFoundException. For example, a 4-byte report read with count 8 copies 4 bytes and
        // leaves the rest of the buffer as it was.
        var report = _device.FeatureReports[buffer[offset]];
        Array.Copy(report, 0, buffer, offset, Math.Min(count, report.Length));
    }

    public override int ReadTimeout { get; set; }
    public override int WriteTimeout { get; set; }
    public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
