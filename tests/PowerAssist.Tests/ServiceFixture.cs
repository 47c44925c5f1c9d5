/*
 * Starts the service once for a test collection and gives tests an HTTPS client on its REST port
 * and an MQTT connection to its event port. Helpers change the saved configuration and poll until
 * the service reflects the change. The service provider opens the same SQLite file as the service,
 * so tests can write rows that the service then serves.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Data.Configuration;
using Lorlara.PowerAssist.DataManagement.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;
using Xunit;

namespace PowerAssist.Tests;

/// <summary>
/// The service started as README starts it, from a fresh default configuration, on its ports 8210 and
/// 8211 on loopback; and a service provider for the monitoring code's own writes to its database.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    private readonly Process _process;

    public ServiceFixture()
    {
        File.Delete(ConfigFile);
        _process = StartService(Executable);
        Client = CreateClient(8210);
        Services = new ServiceCollection()
            .AddDbContext<PowerAssistDbContext>(opt => opt.UseSqlite($"data source={ConfigurationClient.GetDatabaseFilePath()}"))
            .BuildServiceProvider();
        // Get throws while the service is still starting, and WaitUntil swallows that until the 60
        // seconds run out.
        WaitUntil(() => Get<bool>("Ping"), TimeSpan.FromSeconds(60));
    }

    public static string Executable => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../Lorlara.PowerAssist.MonitoringService/bin/Debug/net10.0/Ups.MonitoringService"));

    public static Process StartService(string fileName, params string[] arguments)
    {
        // Output is redirected and drained by empty handlers, so the child's writes do not stall
        // on a full pipe.
        var process = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, RedirectStandardError = true });
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Accepts any server certificate the service presents. The base address ends in a slash, so
    /// relative paths such as Ping are appended to it.
    /// </summary>
    public static HttpClient CreateClient(int port) => new(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator })
    {
        BaseAddress = new Uri($"https://127.0.0.1:{port}/api/PowerAssist/")
    };

    public static string ConfigFile => Path.Combine(ConfigurationClient.GetConfigFolder().FullName, "PowerAssist-config.xml");

    public HttpClient Client { get; }
    public IServiceProvider Services { get; }

    public T Get<T>(string path) => Client.GetFromJsonAsync<T>(path).Result;

    /// <summary>
    /// Changes the saved configuration and waits until the service has read it again.
    /// </summary>
    public void ChangeConfiguration(Action<ConfigurationClient> change, Func<ServiceFixture, bool> applied)
    {
        // After the save, applied is polled every 250 ms for up to 20 seconds.
        using (var client = new ConfigurationClient(false))
        {
            change(client);
            client.Save();
        }
        WaitUntil(() => applied(this), TimeSpan.FromSeconds(20));
    }

    /// <summary>
    /// Back to USB monitoring with the default polling and shutdown settings, as a test that changed them leaves it.
    /// </summary>
    public void RestoreUsbMonitoring() => ChangeConfiguration(c =>
    {
        c.Configuration.ServerConnection.ConnectionType = ServerConnectionTypes.FromUsb;
        c.Configuration.UpsPolling = new UpsPollingConfigItem();
        c.Configuration.Shutdown = new ShutdownConfigItem();
    }, s => s.Client.GetStringAsync("ServerConnectionConfigYaml").Result.Contains("connectionType: FromUsb"));

    public static void WaitUntil(Func<bool> condition, TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        while (true)
        {
            try
            {
                // An exception before the deadline counts as not yet. After the deadline the
                // exception propagates, and a false result past the deadline raises
                // TimeoutException.
                if (condition()) return;
            }
            catch (Exception) when (DateTime.UtcNow < end)
            {
            }
            if (DateTime.UtcNow > end) throw new TimeoutException("The service did not get there in time.");
            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// A loopback port that nothing listens on.
    /// </summary>
    public static int ClosedPort()
    {
        // Port 0 asks the OS for a free ephemeral port. The listener is stopped right away, so the
        // returned port has no listener.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task<IMqttClient> ConnectEventClientAsync(Action<MqttApplicationMessageReceivedEventArgs> onMessage)
    {
        var client = new MqttClientFactory().CreateMqttClient();
        client.ApplicationMessageReceivedAsync += e => { onMessage(e); return Task.CompletedTask; };
        await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 8211).Build());
        // The # filter subscribes to every topic. Callers filter by topic in their handler and
        // dispose the client.
        await client.SubscribeAsync("#");
        return client;
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
        Client.Dispose();
        // Deleting the file lets later tests start from defaults.
        File.Delete(ConfigFile);
    }
}

/// <summary>
/// xUnit creates one ServiceFixture for all classes marked Collection("Service") and disposes it
/// after the last of them.
/// </summary>
[CollectionDefinition("Service")]
public class ServiceCollectionDefinition : ICollectionFixture<ServiceFixture>
{
}
