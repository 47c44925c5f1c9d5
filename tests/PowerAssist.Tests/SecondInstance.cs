/*
 * Starts another service process from a configuration that the test builds in memory and writes as
 * XML. It then waits up to 60 seconds for the process's Ping endpoint.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Xml;
using System.Xml.Serialization;
using Lorlara.PowerAssist.Configuration.Data;

namespace PowerAssist.Tests;

/// <summary>
/// Another instance of the service on ports 8220 and 8221, with its own /home/shared: a bind mount in
/// a mount namespace of its own. It starts from the configuration the test gives it.
/// </summary>
public sealed class SecondInstance : IDisposable
{
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "powerassist-second");
    private readonly Process _process;

    public SecondInstance(Action<ConfigurationData> configure)
    {
        // Each instance starts from an empty folder, with nothing left by an earlier one.
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        Directory.CreateDirectory(ConfigFolder);
        // The ports are set before configure runs, so the test's action can still change them.
        Configuration.ServerConnection.MonitoringServiceRestEpaPort = 8220;
        Configuration.ServerConnection.MonitoringServiceEventingEpaPort = 8221;
        ChangeConfiguration(configure);
        // exec makes the service replace the shell inside the namespace where the mount applies.
        _process = ServiceFixture.StartService("unshare", "-m", "sh", "-c", $"mount --bind {Folder} /home/shared && exec {ServiceFixture.Executable}");
        Client = ServiceFixture.CreateClient(8220);
        ServiceFixture.WaitUntil(() => Get<bool>("Ping"), TimeSpan.FromSeconds(60));
    }

    public static string ConfigFolder => Path.Combine(Folder, "Altaria", "PowerAssist");

    public ConfigurationData Configuration { get; } = new();

    public HttpClient Client { get; }

    public T Get<T>(string path) => Client.GetFromJsonAsync<T>(path).Result;

    public void ChangeConfiguration(Action<ConfigurationData> change)
    {
        // Changes pile up on the one in-memory object, and the whole file is rewritten each time.
        change(Configuration);
        using var writer = XmlWriter.Create(Path.Combine(ConfigFolder, "PowerAssist-config.xml"));
        new XmlSerializer(typeof(ConfigurationData)).Serialize(writer, Configuration);
    }

    public void Dispose()
    {
        // Kill(true) stops the whole process tree.
        _process.Kill(true);
        _process.WaitForExit();
        Client.Dispose();
    }
}
