/*
 * Exercises ConfigurationClient against the real configuration file in its fixed folder: first
 * start, reload after a bad write, migration of an older file layout and import of an installer
 * options file. It then checks which ranges the shutdown validator applies and how the localizer
 * falls back. Each file test deletes the file first, so the client starts either from its defaults
 * or from what the test wrote.
 */
using System.Globalization;
using Lorlara.PowerAssist.CommonLib.Security;
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Configuration.Localization;
using Lorlara.PowerAssist.Configuration.Validators;
using Lorlara.PowerAssist.Data.Configuration;
using Xunit;

namespace PowerAssist.Tests;

public class ConfigurationTests
{
    private static string ConfigFile => Path.Combine(ConfigurationClient.GetConfigFolder().FullName, "PowerAssist-config.xml");

    private static string InstallerOptionsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Altaria", "PowerAssist", "Installer", "PowerAssistInstallerOptions.xml");

    [Fact]
    public void FirstStart_WritesTheDefaultFile_WithTheEncryptedPublicCommunity()
    {
        File.Delete(ConfigFile);
        using var client = new ConfigurationClient(false);

        Assert.True(File.Exists(ConfigFile));
        // Masks the group and other write bits, and the file must have neither of them, whatever
        // the owner bits are.
        Assert.Equal(UnixFileMode.None, File.GetUnixFileMode(ConfigFile) & (UnixFileMode.GroupWrite | UnixFileMode.OtherWrite));
        Assert.Equal(ServerConnectionTypes.FromUsb, client.ServerConnectionType);
        var snmpUpses = client.Configuration.ServerConnection.SnmpConnection.SnmpUpses;
        Assert.Equal(2, snmpUpses.Count);
        // Each default SNMP entry stores its community encrypted, so decrypting must give back the
        // default community.
        Assert.All(snmpUpses, u => Assert.Equal("public", UpsRsa.Decrypt(u.V1V2Connection.PublicCommunityString)));
    }

    [Fact]
    public void Getter_AfterTheReloadOfAHalfWrittenFileFailed_LoadsTheFileAgain()
    {
        File.Delete(ConfigFile);
        // Unlike the other tests here, this one builds the client without the false argument, and
        // it relies on the client reloading after the file changes.
        var client = new ConfigurationClient();
        var saved = File.ReadAllText(ConfigFile);
        File.WriteAllText(ConfigFile, "<ConfigurationData>");
        // The reload runs a second after the change and fails on the half-written file.
        Thread.Sleep(2500);
        File.WriteAllText(ConfigFile, saved);

        // The getter runs on a pool thread with a five-second limit. A getter that blocks after
        // the failed reload therefore fails the test instead of hanging it, and it must load the
        // restored file and report FromUsb.
        var read = Task.Run(() => client.Configuration);
        Assert.True(read.Wait(TimeSpan.FromSeconds(5)), "The getter did not return.");
        Assert.Equal(ServerConnectionTypes.FromUsb, read.Result.ServerConnection.ConnectionType);
        client.Dispose();
    }

    [Fact]
    public void LegacyFile_IsMigratedAndSaved()
    {
        File.Delete(ConfigFile);
        using (new ConfigurationClient(false)) { }
        var legacy = File.ReadAllText(ConfigFile);
        // Removes ConnectionType and adds the older GetDataFromSnmp flag and master server host
        // and port. The migration must turn these into FromSnmp and ClientConnection settings.
        legacy = System.Text.RegularExpressions.Regex.Replace(legacy, @"\s*<ConnectionType>[^<]*</ConnectionType>", "");
        legacy = legacy.Replace("<ServerConnection>", "<ServerConnection>\n\t\t<GetDataFromSnmp>true</GetDataFromSnmp>\n\t\t<MasterServerHostName>master.local</MasterServerHostName>\n\t\t<MasterServerPort>9100</MasterServerPort>");
        File.WriteAllText(ConfigFile, legacy);

        using var client = new ConfigurationClient(false);

        Assert.Equal(ServerConnectionTypes.FromSnmp, client.ServerConnectionType);
        Assert.Equal("master.local", client.Configuration.ServerConnection.ClientConnection.RemoteServerHostName);
        Assert.Equal(9100, client.Configuration.ServerConnection.ClientConnection.RemoteServerPort);
        // The migrated values must also be written back to the file, not only held in memory.
        Assert.Contains("<ConnectionType>FromSnmp</ConnectionType>", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void InstallerOptionsFile_IsAppliedThenDeleted()
    {
        File.Delete(ConfigFile);
        Directory.CreateDirectory(Path.GetDirectoryName(InstallerOptionsFile)!);
        // The namespace and element names must match the installer's data contract serialization,
        // and the options describe one UPS with a community, a network address and a port.
        File.WriteAllText(InstallerOptionsFile,
            "<CommandLineOptions xmlns=\"http://schemas.datacontract.org/2004/07/UsbShutdownInstallerWpfUi.CommandLine\">" +
            "<Community1>private</Community1><Net1>127.0.0.1</Net1><Port1>1161</Port1></CommandLineOptions>");
        try
        {
            using var client = new ConfigurationClient(false);

            // The options file must be gone once applied, and the resulting SNMP settings must be
            // saved in the configuration file.
            Assert.False(File.Exists(InstallerOptionsFile));
            Assert.Equal(ServerConnectionTypes.FromSnmp, client.ServerConnectionType);
            var ups = Assert.Single(client.Configuration.ServerConnection.SnmpConnection.SnmpUpses);
            Assert.Equal("127.0.0.1", ups.HostName);
            Assert.Equal(1161, ups.Port);
            Assert.Equal("private", UpsRsa.Decrypt(ups.V1V2Connection.PublicCommunityString));
            Assert.Contains("<HostName>127.0.0.1</HostName>", File.ReadAllText(ConfigFile));
        }
        finally
        {
            File.Delete(InstallerOptionsFile);
            File.Delete(ConfigFile);
        }
    }

    /// <summary>
    /// Each row sets one shutdown type and that type's field, leaving the other fields at 0 to show
    /// they are not checked. AfterXMinutes accepts 120 and rejects 0 and 121.
    /// BatteryCapacityPercent accepts 2 and rejects 1 and 100. BatteryTimeRemainingMinutes accepts
    /// 120 and rejects 1 and 121.
    /// </summary>
    [Theory]
    [InlineData(ShutdownType.AfterXMinutes, 0, 50, 10, false)]
    [InlineData(ShutdownType.AfterXMinutes, 121, 50, 10, false)]
    [InlineData(ShutdownType.AfterXMinutes, 120, 0, 0, true)]
    [InlineData(ShutdownType.BatteryCapacity, 0, 1, 0, false)]
    [InlineData(ShutdownType.BatteryCapacity, 0, 100, 0, false)]
    [InlineData(ShutdownType.BatteryCapacity, 0, 2, 0, true)]
    [InlineData(ShutdownType.BatteryTimeRemaining, 0, 0, 1, false)]
    [InlineData(ShutdownType.BatteryTimeRemaining, 0, 0, 121, false)]
    [InlineData(ShutdownType.BatteryTimeRemaining, 0, 0, 120, true)]
    public void ShutdownConfigValidator_ChecksOnlyTheRangeOfTheChosenType(ShutdownType type, int afterMinutes, int capacity, int remaining, bool valid)
    {
        var item = new ShutdownConfigItem { ShutdownType = type, AfterXMinutes = afterMinutes, BatteryCapacityPercent = capacity, BatteryTimeRemainingMinutes = remaining };
        Assert.Equal(valid, new ShutdownConfigValidator().Validate(item).IsValid);
    }

    [Fact]
    public void ShutdownConfigValidator_ScriptMustExistWhenEnabled()
    {
        var script = Path.GetTempFileName();
        var item = new ShutdownConfigItem { ShutdownType = ShutdownType.Immediately, EnableScriptedShutdown = true, ScriptedShutdownFilePath = script + ".missing" };
        var result = new ShutdownConfigValidator().Validate(item);
        // Exactly one error is expected, so no other rule fires for an Immediately shutdown.
        Assert.Equal("ScriptShutdownfile must exist", Assert.Single(result.Errors).ErrorMessage);
        item.ScriptedShutdownFilePath = script;
        Assert.True(new ShutdownConfigValidator().Validate(item).IsValid);
        item.EnableScriptedShutdown = false;
        // With scripted shutdown disabled the path is not checked, even when it is null.
        item.ScriptedShutdownFilePath = null;
        Assert.True(new ShutdownConfigValidator().Validate(item).IsValid);
    }

    [Fact]
    public void LocalizerHelper_EnglishText_CultureFallback_AndParameters()
    {
        var saved = CultureInfo.CurrentCulture;
        try
        {
            // The en-US text for a key with the Service prefix comes back without the prefix, and
            // an unknown key comes back unchanged.
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            Assert.Equal("AC Power Restored", LocalizerHelper.GetLocalizedString("Service.AC Power Restored"));
            Assert.Equal("Not a key", LocalizerHelper.GetLocalizedString("Not a key"));
            // sw-KE and fr-BE are expected to fall back to the English text. The numbered form
            // fills {0} with 42, and the named form fills the minutes placeholder with 7.
            CultureInfo.CurrentCulture = new CultureInfo("sw-KE");
            Assert.Equal("Percent Load: 42%", LocalizerHelper.GetLocalizedStringNumberedParms("Service.Percent Load: {0}%", 42));
            CultureInfo.CurrentCulture = new CultureInfo("fr-BE");
            Assert.Equal("The computer will be shut down in 7 minutes.",
                LocalizerHelper.GetLocalizedStringNamedParms("Resources.Notification.ShutDownTimeNotify.Message", "minutes", "7"));
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }
}
