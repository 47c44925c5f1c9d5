using System.Net.Http.Json;
using Lorlara.PowerAssist.Contracts.Data;

namespace Ups.MonitoringClient.Monitoring
{
    /// <summary>
    /// Clients of UPS wireless cards.
    /// </summary>
    public static class WirelessServerClientPool
    {
        /// <summary>
        /// The host is a name or name:port, as stored in the wireless connection settings.
        /// </summary>
        public static WirelessServerClient GetClient(string host) => new(host);
    }

    /// <summary>
    /// A client of a UPS wireless card's HTTP API: GET ups (its UPS), GET datetime and PUT datetime
    /// (its clock, as a WirelessDateTime), all JSON. A failure comes back as a response that did not
    /// succeed, never as a throw.
    /// </summary>
    public class WirelessServerClient : IDisposable
    {
        public const string UpsPath = "ups", DateTimePath = "datetime";
        private const int TimeoutSeconds = 5;

        private readonly HttpClient _httpClient;

        public WirelessServerClient(string host)
        {
            _httpClient = new HttpClient { BaseAddress = new Uri($"http://{host}/"), Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
        }

        public Task<MonitoringClientResponse<UpsDeviceInformation>> UpsDeviceInformationAsync() => MonitoringServerClient.SendAsync<UpsDeviceInformation>(_httpClient, new HttpRequestMessage(HttpMethod.Get, UpsPath));

        public Task<MonitoringClientResponse<WirelessDateTime>> GetDateTime() => MonitoringServerClient.SendAsync<WirelessDateTime>(_httpClient, new HttpRequestMessage(HttpMethod.Get, DateTimePath));

        public Task<MonitoringClientResponse<bool>> SetDateTime() => MonitoringServerClient.SendAsync<bool>(_httpClient, new HttpRequestMessage(HttpMethod.Put, DateTimePath)
        {
            Content = JsonContent.Create(new WirelessDateTime { DateTime = DateTimeOffset.UtcNow.ToString("o") }, options: MonitoringServerClient.JsonOptions)
        });

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }

    public class WirelessDateTime
    {
        public string DateTime { get; set; }
    }
}
