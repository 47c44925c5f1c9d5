namespace Ups.MonitoringClient.Monitoring
{
    /// <summary>
    /// How a UPS reached this service; 1, USB, is set by the HID processor.
    /// </summary>
    public enum UpsDeviceConnectionTypes
    {
        Network = 2,
        Wireless = 3
    }
}
