/*
 * Loads, migrates, saves and watches the shared XML settings file, and finds the folders used for
 * logs, certificates and the log database. The constructor reads the file, or writes a default one
 * with two SNMP entries when none exists, then applies any options file left by the installer and
 * deletes it. Older file layouts are found by text searches on the raw XML and copied into the
 * current structure, and the file is rewritten only when something was copied. When watching is
 * on, each file event restarts a one-second timer, and when the timer fires the file is reloaded
 * without the installer step and ConfigurationChanged is raised. Loading and the Configuration
 * getter share one lock, and the timer work shares a second one.
 */
using Lorlara.PowerAssist.Configuration.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using UsbShutdownInstallerWpfUi.CommandLine;
using Microsoft.Win32;
using Lorlara.PowerAssist.Configuration.Helpers;
using Lorlara.PowerAssist.Data.Configuration;
using Lorlara.PowerAssist.CommonLib.Security;

namespace Lorlara.PowerAssist.Configuration
{
    /// <summary>
    /// Holds one in-memory ConfigurationData. Call Dispose to stop the file watcher and any pending
    /// reload timer.
    /// </summary>
    public class ConfigurationClient : IDisposable
    {
        /// <summary>
        /// Subfolder names inside the config folder. The logs folder is also created when the
        /// config folder itself is first made.
        /// </summary>
        public const string LogsFolderName = "logs";
        public const string CertsFolderName = "certificates";
        // Reentrant, so the Configuration getter can load the file while it holds the lock.
        private readonly object _loadingConfigurationLock = new object();
        /// <summary>
        /// Cleared by ReInitializeConfiguration before a reload. If the getter finds it null, it
        /// loads it again.
        /// </summary>
        private ConfigurationData _configuration;
        private const string ConfigurationFileName = "PowerAssist-config.xml";
        private const string PowerAssistDb = "PowerAssistLogs.db";
        /// <summary>
        /// Debounce timer, replaced on every watcher event and guarded by _configChangedTimerLock.
        /// </summary>
        private System.Timers.Timer _configChangedTimer;
        private readonly object _configChangedTimerLock = new object();
        private const string COMMAND_LINE_OPTIONS_FILE_NAME = "PowerAssistInstallerOptions.xml";
        private const string COMMAND_LINE_OPTIONS_FILE_NAME_BACKUP = "PowerAssistInstallerOptions.backup.xml";
        private const string COMMAND_LINE_OPTIONS_LOG_FILE_NAME = "PowerAssistInstallerOptions.log";
        /// <summary>
        /// Options file the installer may leave behind. It is applied once at load and then
        /// deleted, or moved to the backup path if applying it fails.
        /// </summary>
        private readonly string _commandLineOptionsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Altaria", "PowerAssist", "Installer", COMMAND_LINE_OPTIONS_FILE_NAME);
        private readonly string _commandLineOptionsBackupFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Altaria", "PowerAssist", "Installer", COMMAND_LINE_OPTIONS_FILE_NAME_BACKUP);
        private readonly string _commandLineOptionsLogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Altaria", "PowerAssist", "Installer", COMMAND_LINE_OPTIONS_LOG_FILE_NAME);
        /// <summary>
        /// Raised on a timer thread, not the caller's thread, after a reload caused by a file
        /// change.
        /// </summary>
        public EventHandler ConfigurationChanged { get; set; }
        public ConfigurationData Configuration
        {
            get
            {
                // If a reload on another thread has just cleared the field, the null check below
                // loads the file again instead of returning null.
                Monitor.Enter(_loadingConfigurationLock);
                try
                {
                    if (_configuration == null)
                    {
                        InitializeConfiguration();
                    }
                    return _configuration;
                }
                finally
                {
                    Monitor.Exit(_loadingConfigurationLock);
                }
            }
        }

        /// <summary>
        /// Worked out again from the current Configuration on each access, so it follows reloads.
        /// </summary>
        public ServerConnectionTypes ServerConnectionType => ServerConnectionHelper.GetServerConnectionType(Configuration?.ServerConnection);

        /// <summary>
        /// Reads the file, and may create it and its folders, at once, so constructing can touch
        /// the disk and change folder permissions. Pass false to skip the file watcher.
        /// </summary>
        public ConfigurationClient(bool watchSystemFile = true)
        {
            InitializeConfiguration();
            if (watchSystemFile)
                StartWatchingConfigFile();
        }
        /// <summary>
        /// Reload path used by the change timer. It skips the installer options, so an edit picked
        /// up by the watcher does not apply them again.
        /// </summary>
        private void ReInitializeConfiguration()
        {
            _configuration = null;
            InitializeConfiguration(false);
        }
        private void InitializeConfiguration(bool lookForInstallerCommandLineChanges = true)
        {
            Monitor.Enter(_loadingConfigurationLock);
            try
            {
                string configFile = GetConfigurationFilePath();
                if (File.Exists(configFile))
                {
                    // load existing config
                    _configuration = DeserializeConfigFromFile(configFile);
                    // Migration reads the raw text of the file just loaded, so it can see elements
                    // the current type no longer maps. The file is rewritten only when migration
                    // reports a change.
                    if (MigrateLegacyClientSettings(configFile, _configuration))
                    {
                        SerializeConfigToFile(_configuration, configFile);
                    }
                }
                else
                {
                    // create default config and save it to disk
                    _configuration = new ConfigurationData();
                    EstablishDefaultSnmpConfigItems(_configuration);
                    // The default is saved at once, so later loads take the existing-file path.
                    SerializeConfigToFile(_configuration, configFile);
                    // On Linux the new file is made readable by everyone and writable only by its
                    // owner, matching the mode given to the folder tree.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                        MacOrLinuxShellExec($"chmod a+r,go-w {configFile}");
                }
                // Runs after the file is loaded or created, so the installer's values overwrite
                // those read from disk and are saved back.
                if (lookForInstallerCommandLineChanges)
                    UpdateConfigurationFromInstallerCommandLineOptions();
            }
            finally
            {
                Monitor.Exit(_loadingConfigurationLock);
            }
        }
        /// <summary>
        /// Writes over the file in place as tab-indented XML.
        /// </summary>
        private void SerializeConfigToFile(ConfigurationData configurationData, string configFilePath)
        {
            var xmlWriterSettings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "\t"
            };
            var xmlSerializer = new XmlSerializer(typeof(ConfigurationData));
            using (var writer = XmlWriter.Create(configFilePath, xmlWriterSettings))
            {
                xmlSerializer.Serialize(writer, configurationData);
            }
        }
        /// <summary>
        /// Returns null when the file is missing. A malformed file makes XmlSerializer throw, and
        /// the exception reaches whoever triggered the load.
        /// </summary>
        private ConfigurationData DeserializeConfigFromFile(string configFilePath)
        {
            var xmlSerializer = new XmlSerializer(typeof(ConfigurationData));
            if (!File.Exists(configFilePath))
                return null;
            using (var reader = new StreamReader(configFilePath))
            {
                var configsIn = (ConfigurationData)xmlSerializer.Deserialize(reader);
                reader.Close();
                return configsIn;
            }
        }
        /// <summary>
        /// Writes legacy values into the already deserialized object and returns true when the file
        /// should be saved again. Each legacy server element that is found marks a change, even if
        /// its value fails to parse.
        /// </summary>
        private static bool MigrateLegacyClientSettings(string configFilePath, ConfigurationData newConfigFormat)
        {
            bool modified = false;
            string rawConfigFileText = File.ReadAllText(configFilePath);
            // check if this is the old config file format.
            // if so migrate 
            if (!rawConfigFileText.Contains("<ConnectionType>"))
            {
                // A file without ConnectionType predates that field, so it starts at FromUsb. The
                // two checks below override it in order, so when both legacy flags are true,
                // FromSnmp wins.
                modified = true;
                newConfigFormat.ServerConnection.ConnectionType = ServerConnectionTypes.FromUsb;
                if (rawConfigFileText.Contains("<GetDataFromMasterPowerAssist>true"))
                    newConfigFormat.ServerConnection.ConnectionType = ServerConnectionTypes.FromServer;
                if (rawConfigFileText.Contains("<GetDataFromSnmp>true"))
                    newConfigFormat.ServerConnection.ConnectionType = ServerConnectionTypes.FromSnmp;

            }
            // The legacy lookups further down expect the root element to have a ServerConnection
            // child.
            XElement configElement = XElement.Parse(rawConfigFileText);
            XElement serverConnectionElement = configElement.Element("ServerConnection");

            // Files without V1V2Connection stored the community string directly on each SNMP item.
            // Each value found is wrapped in a V1V2 item at the next index of the deserialized
            // list. Example: with three items where only the second has PublicCommunityString,
            // that value goes into list entry 0, because the index moves on only when a value is
            // found.
            if (!rawConfigFileText.Contains("V1V2Connection"))
            {
                modified = true;
                // DescendantsAndSelf finds the list at any depth. When no list exists, the two
                // defaults are installed instead.
                XElement snmpElement = configElement.DescendantsAndSelf("SnmpUpses").FirstOrDefault();
                if (snmpElement != null)
                {
                    List<XElement> snmpUpsElements = snmpElement.Descendants("SnmpUpsConfigItem").ToList();
                    int upsIndex = 0;
                    snmpUpsElements.ForEach(s =>
                    {
                        (bool exists, string value) = GetElementValue("PublicCommunityString", s);
                        if (exists)
                            newConfigFormat.ServerConnection.SnmpConnection.SnmpUpses[upsIndex++].V1V2Connection = new SnmpV1V2ConnectionConfigItem() { PublicCommunityString = value };
                    });
                }
                else
                {
                    EstablishDefaultSnmpConfigItems(newConfigFormat);
                }
            }
            // The remaining checks copy Master* elements from the old ServerConnection into the
            // Remote* properties of ClientConnection. A value that does not parse as int or bool
            // is ignored, but it still marks the file as modified.
            var (exists, v) = GetElementValue("MasterServerHostName", serverConnectionElement);
            if (exists)
            {
                modified = true;
                newConfigFormat.ServerConnection.ClientConnection.RemoteServerHostName = v;
            }
            (exists, v) = GetElementValue("MasterServerPort", serverConnectionElement);
            if (exists)
            {
                modified = true;
                if (int.TryParse(v, out int value))
                    newConfigFormat.ServerConnection.ClientConnection.RemoteServerPort = value;
            }
            (exists, v) = GetElementValue("ShutdownIfMasterPowerAssistIsOffline", serverConnectionElement);
            if (exists)
            {
                modified = true;
                if (bool.TryParse(v, out bool value))
                    newConfigFormat.ServerConnection.ClientConnection.ShutdownIfRemotePowerAssistIsOffline = value;
            }
            (exists, v) = GetElementValue("MasterPowerAssistOfflineNotifyDelayInSeconds", serverConnectionElement);
            if (exists)
            {
                modified = true;
                if (int.TryParse(v, out int value))
                    newConfigFormat.ServerConnection.ClientConnection.RemotePowerAssistOfflineNotifyDelayInSeconds = value;
            }
            (exists, v) = GetElementValue("MasterPowerAssistOfflineMaxTimeInSeconds", serverConnectionElement);
            if (exists)
            {
                modified = true;
                if (int.TryParse(v, out int value))
                    newConfigFormat.ServerConnection.ClientConnection.RemotePowerAssistOfflineMaxTimeInSeconds = value;
            }
            return modified;
        }

        /// <summary>
        /// Default community value written into both default SNMP entries. It is stored exactly as
        /// this text.
        /// </summary>
        const string PublicCommunityStringDefaultValue = "AIsY1KXGOJ+yAyB/KxxtIfo1N6ICSwkxm4m8v62LLUS6NI73Ac2kbhfTOBKOB/rJDSQk9eX3mj8wpDPk1ur5y02jUIYCIyKRWNVNoSEQbILuqGSPzAoSwajcKd4ptTLrkVdPOVQ5YgZjc6BMQi3ot5Bl94ba3l/nyLlUQ1kSNlwYq0jmPv+oALCtVLfDIBeaSUo8vlK0ta+N6/Pfmn2Oljk9nB55nRQpObyiyP5qqlYWYgjZeTc1q2dUBKlcMhvukFJ4+dqmQiRaYrMwVoYysZs/3NXbLi6Kcff+w52+RlQnxOp2vWgpy9KGsUHUljuHSgWtZR4gfoWbyrCLi82xxQ==";
        /// <summary>
        /// Replaces any existing SNMP list with two V1V2 entries on port 161 that have no host name
        /// set.
        /// </summary>
        private static void EstablishDefaultSnmpConfigItems(ConfigurationData config)
        {
            config.ServerConnection.SnmpConnection.SnmpUpses = new List<SnmpUpsConfigItem>
            {
                    new SnmpUpsConfigItem() { Port = 161, SnmpVersion = SnmpUpsConfigItem.SnmpVersionTypes.V1V2, V1V2Connection = new SnmpV1V2ConnectionConfigItem() { PublicCommunityString = PublicCommunityStringDefaultValue } },
                    new SnmpUpsConfigItem() { Port = 161, SnmpVersion = SnmpUpsConfigItem.SnmpVersionTypes.V1V2, V1V2Connection = new SnmpV1V2ConnectionConfigItem() { PublicCommunityString = PublicCommunityStringDefaultValue } },
            };
        }
        /// <summary>
        /// Looks only at direct children of the parent. An empty element counts as existing, with
        /// an empty string as its value.
        /// </summary>
        private static (bool exists, string value) GetElementValue(string elementName, XElement parentElement)
        {
            var element = parentElement.Element(elementName);
            if (element != null)
                return (true, element.Value);
            return (false, null);
        }
        private string GetConfigurationFilePath()
        { 
            return Path.Combine(GetConfigFolder().FullName, ConfigurationFileName );
        }
        /// <summary>
        /// Creates the logs subfolder when it is missing, after GetConfigFolder has made sure the
        /// parent exists.
        /// </summary>
        private static string GetLogFolder()
        {
            var folder = Path.Combine(GetConfigFolder().FullName, LogsFolderName);
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return folder;
        }
        public static string GetCertificateFolder()
        {
            var folder = Path.Combine(GetConfigFolder().FullName, CertsFolderName);
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return folder;
        }
        /// <summary>
        /// Only builds the path. The database file itself is not created here.
        /// </summary>
        public static string GetDatabaseFilePath()
        {
            return Path.Combine(GetConfigFolder().FullName,  PowerAssistDb);
        }

        /// <summary>
        /// Returns the shared per-machine folder for the current OS and creates it, with access for
        /// all local users, when it is absent. Any other OS gets NotSupportedException. Each call
        /// checks whether the folder exists, so the permission steps run only on the first
        /// creation.
        /// </summary>
        public static DirectoryInfo GetConfigFolder()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Inside the Windows branch this always picks CommonApplicationData.
                var specialFolder = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData;

                var configFolder = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(specialFolder), "Altaria", "PowerAssist"));

                if (!configFolder.Exists)
                {
                    InitializeConfigFolderPath(configFolder);
                }
                return configFolder;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var configFolder = new DirectoryInfo(Path.Combine("/users", "shared", "Altaria", "PowerAssist"));

                if (configFolder.Exists)
                {
                    return configFolder;
                }
                else
                {
                    // The folder will need to exist in /users/shared with group everyone to have permissions to read and write settings
                    InitializeConfigFolderPath(configFolder);
                    // The ACL is added recursively to the top folder above PowerAssist and
                    // inherits to files and subfolders, so users other than the creator can write
                    // settings.
                    MacOrLinuxShellExec("chmod -R +ai \"group:everyone allow list,add_file,search,add_subdirectory,delete_child,readattr,writeattr,readextattr,writeextattr,readsecurity,file_inherit,directory_inherit\" /users/shared/Altaria");
                }
                return configFolder;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                var configFolder = new DirectoryInfo(Path.Combine("/home", "shared", "Altaria", "PowerAssist"));

                if (configFolder.Exists)
                {
                    return configFolder;
                }
                else
                {
                    InitializeConfigFolderPath(configFolder);
                    // Makes the tree readable by all and writable only by its owner. The X grants
                    // execute on directories, so they can be entered.
                    MacOrLinuxShellExec("chmod -R a+rX,go-w /home/shared/Altaria");
                }
                return configFolder;
            }
            else
            {
                throw new NotSupportedException("Unsupported OS");
            }
        }
        /// <summary>
        /// CreateDirectory also creates missing parents, but only these two folders get the added
        /// access rule on Windows.
        /// </summary>
        private static void InitializeConfigFolderPath(DirectoryInfo configFolder)
        {
            CreateFolder(configFolder.FullName);
            CreateFolder(Path.Combine( configFolder.FullName, LogsFolderName ));
        }

        private static void CreateFolder(string fullPath)
        {
            // Succeeds when the folder already exists. On macOS and Linux, permissions are left to
            // the chmod calls in GetConfigFolder.
            var dirInfo = Directory.CreateDirectory(fullPath);
            // Add user permissions to the directory
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return;

            // Grants Modify to the built-in Users group, inherited by child folders and files, so
            // non-administrator processes can edit settings and logs.
            DirectorySecurity dirSec = dirInfo.GetAccessControl();

            // Create an "Access Rule" for the Users group
            var usersAccessRule = new FileSystemAccessRule(
                "BUILTIN\\Users",
                FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow
            );

            // Add the "Access Rule" to the directory security object
            dirSec.AddAccessRule(usersAccessRule);

            // Set the updated access control to the directory
            dirInfo.SetAccessControl(dirSec);
        }


        /// <summary>
        /// Runs the command through bash -c and blocks until it exits. Double quotes are escaped so
        /// the command survives the outer quoting. For example, the macOS ACL command becomes -c
        /// "chmod -R +ai \"group:everyone ...\" /users/shared/...". The exit code is not checked.
        /// </summary>
        public static void MacOrLinuxShellExec(string cmd)
        {
            // Create a new process
            var escapedCmd = cmd.Replace("\"", "\\\"");

            using Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "/bin/bash",
                    Arguments = $"-c \"{escapedCmd}\""
                }
            };

            // Start the process
            process.Start();

            // Wait until the process is finished
            process.WaitForExit();

        }
        FileSystemWatcher ConfigFileWatcher { get; set; }
        /// <summary>
        /// Watches only the settings file name in the config folder. Created, deleted and renamed
        /// events are handled like changes, so each of them schedules a reload.
        /// </summary>
        private void StartWatchingConfigFile()
        {
            ConfigFileWatcher = new FileSystemWatcher(
                path: ConfigurationClient.GetConfigFolder().FullName,
                filter: ConfigurationFileName);

            ConfigFileWatcher.Changed += ConfigFolderWatcherFileChanged;
            ConfigFileWatcher.Created += ConfigFolderWatcherFileChanged;
            ConfigFileWatcher.Deleted += ConfigFolderWatcherFileChanged;
            ConfigFileWatcher.Renamed += ConfigFolderWatcherFileChanged;
            ConfigFileWatcher.Error += ConfigFolderWatcher_Error;
            ConfigFileWatcher.EnableRaisingEvents = true;

        }
        /// <summary>
        /// On a watcher error, such as an internal buffer overflow, the watcher is rebuilt, and any
        /// pending reload timer is cancelled in the process.
        /// </summary>
        private void ConfigFolderWatcher_Error(object sender, ErrorEventArgs e)
        {
            StopWatchingConfigFile();
            StartWatchingConfigFile();
        }
        
        /// <summary>
        /// Each event discards the pending timer and starts a new one-shot timer, so a burst of
        /// writes leads to one reload a second after the last event.
        /// </summary>
        private void ConfigFolderWatcherFileChanged(object sender, FileSystemEventArgs e)
        {
            lock (_configChangedTimerLock)
            {
                DisposeConfigurationChangedTimer();
                _configChangedTimer = new System.Timers.Timer()
                {
                    AutoReset = false,
                    Interval = 1000
                };
                _configChangedTimer.Elapsed += ConfigChangedTimer_Elapsed;
                _configChangedTimer.Start();
            }
        }

        /// <summary>
        /// Callers hold _configChangedTimerLock while calling this.
        /// </summary>
        private void DisposeConfigurationChangedTimer()
        {
            if (_configChangedTimer == null)
                return;
            _configChangedTimer.Stop();
            _configChangedTimer.Dispose();
            _configChangedTimer = null;
        }

        /// <summary>
        /// The timer lock is held for the whole reload and event, so file events arriving meanwhile
        /// wait and then start a fresh timer.
        /// </summary>
        private void ConfigChangedTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (_configChangedTimerLock)
            {
                ReInitializeConfiguration();
                ConfigurationChanged?.Invoke(this, EventArgs.Empty);
                DisposeConfigurationChangedTimer();
            }
        }
        /// <summary>
        /// Used by Dispose and by the restart in the error handler. The timer is cleared under its
        /// lock before the watcher is released.
        /// </summary>
        private void StopWatchingConfigFile()
        {
            lock (_configChangedTimerLock)
            {
                DisposeConfigurationChangedTimer();
            }
            if (ConfigFileWatcher != null)
            {
                ConfigFileWatcher.Dispose();
                ConfigFileWatcher = null;
            }
        }

        /// <summary>
        /// Writes the current in-memory settings over the file. With watching on, this write itself
        /// leads to a reload and a ConfigurationChanged event about a second later.
        /// </summary>
        public void Save()
        {
            SerializeConfigToFile(_configuration, GetConfigurationFilePath());
        }

        public void Dispose()
        {
            StopWatchingConfigFile();
        }

        /// <summary>
        /// Applies OverrideCultureName to the defaults for new threads and to the calling thread's
        /// CurrentCulture. The calling thread's CurrentUICulture is left unchanged. An unknown name
        /// makes GetCultureInfo throw, and the defaults are set back to their earlier values.
        /// </summary>
        public void OverrideCultureIfSpecified()
        {
            if (!string.IsNullOrWhiteSpace(_configuration.OverrideCultureName))
            {
                var defaultCulture = CultureInfo.DefaultThreadCurrentCulture;
                try
                {
                    var culture = CultureInfo.GetCultureInfo(_configuration.OverrideCultureName);
                    CultureInfo.DefaultThreadCurrentCulture = culture;
                    CultureInfo.DefaultThreadCurrentUICulture = culture;
                    CultureInfo.CurrentCulture = culture;
                }
                catch (Exception)
                {
                    CultureInfo.DefaultThreadCurrentCulture = defaultCulture;
                    CultureInfo.DefaultThreadCurrentUICulture = defaultCulture;
                    // CurrentCulture cannot be set to null, so it is restored only when a default
                    // existed.
                    if (defaultCulture != null) CultureInfo.CurrentCulture = defaultCulture;

                }
            }
        }
        /* The installer can also write an xml file when a setup is passed in via commandline, like through a silent install.
         * xml->config file. */
        private void UpdateConfigurationFromInstallerCommandLineOptions()
        {
            if (File.Exists(_commandLineOptionsFilePath))
            {
                try
                {
                    var cmdOptions = DeserializeCommandLineOptionsFromFile();
                    // When the read returns null or Any is not true, the method returns without
                    // saving, and the options file stays on disk.
                    if (cmdOptions?.Any() != true)
                        return;
                    // Order of choice: a server name selects FromServer. Otherwise either wireless
                    // name selects FromWireless. Otherwise SNMP is used. Example: Server blank and
                    // only Wireless1 set gives two HostNames, the second holding whatever
                    // Wireless2 had.
                    if (!string.IsNullOrWhiteSpace(cmdOptions?.Server))
                    {
                        _configuration.ServerConnection.ClientConnection.RemoteServerHostName = cmdOptions.Server;
                        _configuration.ServerConnection.ConnectionType = ServerConnectionTypes.FromServer;
                    }
                    else if (!string.IsNullOrWhiteSpace(cmdOptions?.Wireless1) || !string.IsNullOrWhiteSpace(cmdOptions?.Wireless2))
                    {
                        _configuration.ServerConnection.WirelessConnection.HostNames = new List<string> { cmdOptions?.Wireless1, cmdOptions?.Wireless2 };
                        _configuration.ServerConnection.ConnectionType = ServerConnectionTypes.FromWireless;

                    }
                    else
                    {
                        _configuration.ServerConnection.ConnectionType = ServerConnectionTypes.FromSnmp;

                        // This branch replaces the default SNMP entries. Community strings pass
                        // through UpsRsa.Encrypt before they are stored, and a second entry is
                        // added only when Net2 has a value.
                        _configuration.ServerConnection.SnmpConnection.SnmpUpses = new List<SnmpUpsConfigItem>
                        {
                            new SnmpUpsConfigItem() { SnmpVersion = SnmpUpsConfigItem.SnmpVersionTypes.V1V2, HostName = cmdOptions?.Net1, V1V2Connection= new SnmpV1V2ConnectionConfigItem() { PublicCommunityString = UpsRsa.Encrypt(cmdOptions.Community1) }, Port = cmdOptions.Port1 },
                        };
                        if (!string.IsNullOrWhiteSpace(cmdOptions.Net2))
                            _configuration.ServerConnection.SnmpConnection.SnmpUpses.Add(new SnmpUpsConfigItem() { SnmpVersion = SnmpUpsConfigItem.SnmpVersionTypes.V1V2, HostName = cmdOptions.Net2, V1V2Connection = new SnmpV1V2ConnectionConfigItem() { PublicCommunityString = UpsRsa.Encrypt(cmdOptions.Community2) }, Port = cmdOptions.Port2 });
                    }
                    Save();
                    // Deleted only after the merged settings are saved, so the options are applied
                    // once.
                    File.Delete(_commandLineOptionsFilePath);
                }
                catch (Exception ex)
                {
                    // The exception is logged, replacing any earlier log, and the options file is
                    // moved to the backup name so the next load does not apply it again. If that
                    // move fails, its error is appended to the same log.
                    File.WriteAllText(_commandLineOptionsLogFilePath, $"{DateTime.Now:MM/dd/yyyy HH:mm:ss.fff}\t{ex}\r\n\r\n");
                    try
                    {
                        if (File.Exists(_commandLineOptionsBackupFilePath))
                        {
                            File.Delete(_commandLineOptionsBackupFilePath);
                        }
                        File.Move(_commandLineOptionsFilePath, _commandLineOptionsBackupFilePath);
                    }
                    catch (Exception ex2)
                    {
                        File.AppendAllText(_commandLineOptionsLogFilePath, $"{DateTime.Now:MM/dd/yyyy HH:mm:ss.fff}\t{ex2}\r\n\r\n");
                    }
                }
            }
        }
        /// <summary>
        /// Reads the installer file with DataContractSerializer, so the file must follow the data
        /// contract format of CommandLineOptions. Returns null if the file is gone.
        /// </summary>
        private CommandLineOptions DeserializeCommandLineOptionsFromFile()
        {
            var serializer = new DataContractSerializer(typeof(UsbShutdownInstallerWpfUi.CommandLine.CommandLineOptions));
            if (!File.Exists(_commandLineOptionsFilePath))
                return null;
            CommandLineOptions cmdOptions;
            using (var reader = new FileStream(_commandLineOptionsFilePath, FileMode.Open))
            {
                cmdOptions = (CommandLineOptions)serializer.ReadObject(reader);
                reader.Close();
                return cmdOptions;
            }
        }
    }
}
