using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.Contracts.Data.Responses;

namespace Ups.MonitoringClient.Monitoring
{
    /// <summary>
    /// A client of another instance of the monitoring service.
    /// </summary>
    public class MonitoringServerClient : IDisposable
    {
        public MonitoringServerClient(string host, int port, int timeoutSeconds)
        {
        }

        public Task<MonitoringClientResponse<bool>> Ping() => throw new NotImplementedException();

        public Task<MonitoringClientResponse<ShutdownConfigResponse>> ShutdownConfigAsync() => throw new NotImplementedException();

        public Task<MonitoringClientResponse<bool>> IsInMaintenanceModeAsync() => throw new NotImplementedException();

        public Task<MonitoringClientResponse<List<UpsDeviceInformation>>> UpsDeviceInformationAsync() => throw new NotImplementedException();

        public void Dispose()
        {
        }
    }
}
