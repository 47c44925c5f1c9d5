using System.Runtime.CompilerServices;

// The configuration folder is fixed, so tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PowerAssist.Tests;

internal static class TestEnvironment
{
    public static readonly string SudoLog = Path.Combine(Path.GetTempPath(), "powerassist-tests-sudo.log");

    public static string ReadSudoLog() => File.Exists(SudoLog) ? File.ReadAllText(SudoLog) : "";

    /// <summary>
    /// Any OS shutdown that a test reaches runs stubs/bin/sudo, which only records the command.
    /// </summary>
    [ModuleInitializer]
    internal static void UseShutdownStandIn()
    {
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/bin"));
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("SUDO_STUB_LOG", SudoLog);
    }
}
