using System.Net.Http.Json;
using System.Text.Json;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.Contracts.Data.Error;
using Lorlara.PowerAssist.Contracts.Data.Responses;

namespace Ups.MonitoringClient.Monitoring
{
    /// <summary>
    /// A client of another instance of the monitoring service, over HTTPS on its api/PowerAssist routes.
    /// That instance's certificate is self-signed, so any certificate is accepted. A refused call, a
    /// timeout or an error status comes back as a response that did not succeed, never as a throw.
    /// </summary>
    public class MonitoringServerClient : IDisposable
    {
        internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        private readonly HttpClient _httpClient;

        public MonitoringServerClient(string host, int port, int timeoutSeconds)
        {
            _httpClient = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator })
            {
                BaseAddress = new Uri($"https://{host}:{port}/api/PowerAssist/"),
                Timeout = TimeSpan.FromSeconds(timeoutSeconds)
            };
        }

        public Task<MonitoringClientResponse<bool>> Ping() => GetAsync<bool>("Ping");

        public Task<MonitoringClientResponse<ShutdownConfigResponse>> ShutdownConfigAsync() => GetAsync<ShutdownConfigResponse>("ShutdownConfig");

        public Task<MonitoringClientResponse<bool>> IsInMaintenanceModeAsync() => GetAsync<bool>("InMaintenanceMode");

        public Task<MonitoringClientResponse<List<UpsDeviceInformation>>> UpsDeviceInformationAsync() => GetAsync<List<UpsDeviceInformation>>("");

        private Task<MonitoringClientResponse<T>> GetAsync<T>(string route) => SendAsync<T>(_httpClient, new HttpRequestMessage(HttpMethod.Get, route));

        /// <summary>
        /// Sends the request and reads the JSON answer; a refused call, a timeout or an error status
        /// comes back as a response that did not succeed.
        /// </summary>
        internal static async Task<MonitoringClientResponse<T>> SendAsync<T>(HttpClient httpClient, HttpRequestMessage request)
        {
            try
            {
                using var response = await httpClient.SendAsync(request);
                var body = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                    return new MonitoringClientResponse<T>(JsonSerializer.Deserialize<T>(body, JsonOptions));

                PowerAssistError error;
                try
                {
                    error = JsonSerializer.Deserialize<PowerAssistError>(body, JsonOptions);
                }
                catch (JsonException)
                {
                    error = null;
                }
                return new MonitoringClientResponse<T>(error ?? new PowerAssistError((int)response.StatusCode, response.ReasonPhrase, body));
            }
            catch (Exception ex)
            {
                return new MonitoringClientResponse<T>(new PowerAssistError(0, ex.Message, ex.ToString()));
            }
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
