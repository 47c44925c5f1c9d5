/*
 * Writes through the service's Serilog setup and reads the service's log files back from the logs
 * folder under the configuration folder.
 */
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.UpsLogging;
using Lorlara.PowerAssist.UpsLogging.Data;
using Lorlara.PowerAssist.UpsLogging.Reading;
using Serilog;
using Xunit;

namespace PowerAssist.Tests;

public class LoggingTests
{
    private static string LogFolder => Path.Combine(ConfigurationClient.GetConfigFolder().FullName, ConfigurationClient.LogsFolderName);

    [Fact]
    public void CreateUpsLogger_WritesTheServiceDiagnosticsLog_AndSwapsOnRecreate()
    {
        // Log.Information goes to whichever logger the latest call set up, so messages logged
        // before and after the second call must both reach the diagnostics files.
        LoggerFactory.CreateUpsLogger(false, true, new List<UpsLogRegistrationItem>(), false);
        // A fresh GUID keeps lines from earlier runs from matching.
        var marker = Guid.NewGuid().ToString();
        Log.Information("first {Marker}", marker);
        LoggerFactory.CreateUpsLogger(false, true, new List<UpsLogRegistrationItem>(), true);
        Log.Information("second {Marker}", marker);

        var text = string.Join("\n", Directory.GetFiles(LogFolder, "PowerAssistDiagnostics*.txt").Select(f =>
        {
            // FileShare.ReadWrite lets the read succeed while the logger still holds the file open
            // for writing.
            using var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }));
        Assert.Contains($"first {marker}", text);
        Assert.Contains($"second {marker}", text);
    }

    [Fact]
    public void LogReader_ReadsEventAndDataLogFilesNewestFirst()
    {
        var id = Guid.NewGuid().ToString("N");
        var eventLog = Path.Combine(LogFolder, $"EventLog_Pro1500_{id}.txt");
        var olderEventLog = Path.Combine(LogFolder, $"EventLog_Pro1500_{id}_001.txt");
        var dataLog = Path.Combine(LogFolder, $"DataLog_Pro1500_{id}.txt");
        // The _001 file holds the older event. The reader is expected to merge both files and
        // order the entries by timestamp, newest first.
        File.WriteAllLines(olderEventLog, new[] { "2026-01-01 08:00:00,x,y,Warning,On battery" });
        File.WriteAllLines(eventLog, new[] { "2026-01-02 08:00:00,x,y,Info,AC restored" });
        File.WriteAllLines(dataLog, new[] { "2026-01-01 08:00:00,x,y,Load,10,%", "2026-01-03 08:00:00,x,y,Load,30,%" });
        try
        {
            // The model is passed with an inner space and here a trailing space, while the file
            // names hold it with neither, so the lookup must normalize it.
            var events = LogReader.ReadEventLog("Pro 1500 ", id);
            Assert.Equal(new[] { "AC restored", "On battery" }, events.Select(e => e.Message));
            Assert.Equal("Info", events[0].Severity);
            var data = LogReader.ReadDataLog("Pro 1500", id);
            Assert.Equal(new[] { "30", "10" }, data.Select(d => d.Reading));
            Assert.Equal("%", data[0].UnitType);
        }
        finally
        {
            File.Delete(eventLog);
            File.Delete(olderEventLog);
            File.Delete(dataLog);
        }
    }
}
