namespace Ups.Ssdp
{
    /// <summary>
    /// SSDP discovery of UPS wireless cards.
    /// </summary>
    public static class SsdpDiscoveryHelper
    {
        public static Task<List<string>> SearchForDevices() => throw new NotImplementedException();
    }
}
