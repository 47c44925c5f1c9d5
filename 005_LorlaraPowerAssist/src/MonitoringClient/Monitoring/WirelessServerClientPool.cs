using Lorlara.PowerAssist.Contracts.Data;

namespace Ups.MonitoringClient.Monitoring
{
    /// <summary>
    /// Clients of UPS wireless cards.
    /// </summary>
    public static class WirelessServerClientPool
    {
        public static WirelessServerClient GetClient(string host) => throw new NotImplementedException();
    }

    public class WirelessServerClient : IDisposable
    {
        public Task<MonitoringClientResponse<UpsDeviceInformation>> UpsDeviceInformationAsync() => throw new NotImplementedException();

        public Task<MonitoringClientResponse<WirelessDateTime>> GetDateTime() => throw new NotImplementedException();

        public Task<MonitoringClientResponse<bool>> SetDateTime() => throw new NotImplementedException();

        public void Dispose()
        {
        }
    }

    public class WirelessDateTime
    {
        public string DateTime { get; set; }
    }
}
