using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lorlara.PowerAssist.CommonLib.Security;

namespace Lorlara.PowerAssist.Configuration.Data
{
    /// <summary>
    ///     The full Power Assist configuration data file
    /// </summary>
    [DataContract]
    public class ConfigurationData
    {
        /// <summary>
        /// Every section is created with its own defaults so that a fresh object never holds a null
        /// section.
        /// </summary>
        public ConfigurationData()
        {
            SignalRConnection = new SignalRConnectionConfigItem();
            ServerConnection = new ServerConnectionConfigItem();
            UpsPolling = new UpsPollingConfigItem();
            Email = new EmailConfigItem();
            Shutdown = new ShutdownConfigItem();
            DataLogFile = new DataLogFileConfigItem();
            DiagnosticLogFile = new LogFileConfigItem();
            EventLogFile = new LogFileConfigItem();
            Cultures = new CultureConfigItem();
            ScheduledShutdown = new ScheduledShutdownConfigItem();
        }

        /// <summary>
        ///     Configuration for the SignalR service
        /// </summary>
        [DataMember]
        public SignalRConnectionConfigItem SignalRConnection { get; set; }

        /// <summary>
        ///     Configuration for this server to connecting to a system of UPS' / Power Assists
        /// </summary>
        [DataMember]
        public ServerConnectionConfigItem ServerConnection { get; set; }

        /// <summary>
        ///     Configuration for the how the service should poll status / data from the ups
        /// </summary>
        [DataMember]
        public UpsPollingConfigItem UpsPolling { get; set; }

        /// <summary>
        ///     Configuration for the email service
        /// </summary>
        [DataMember]
        public EmailConfigItem Email { get; set; }

        /// <summary>
        ///     Configuration for the UPS shutdown behavior
        /// </summary>
        [DataMember]
        public ShutdownConfigItem Shutdown { get; set; }

        /// <summary>
        ///     Configuration for the data log file
        /// </summary>
        [DataMember]
        public DataLogFileConfigItem DataLogFile { get; set; }

        /// <summary>
        ///     Configuration for the diagnostics log file
        /// </summary>
        [DataMember]
        public LogFileConfigItem DiagnosticLogFile { get; set; }

        /// <summary>
        ///     Configuration for the status event log file
        /// </summary>
        [DataMember]
        public LogFileConfigItem EventLogFile { get; set; }

        /// <summary>
        ///     Used to pass the user selected language from InstallerUI to the service, so that the service can start up with the
        ///     right language for editing. Assumption, user will select the language from InstallerUI, then go to UpsMonitor. Then
        ///     the service will use that language. It won't do a check if the culture has changed during service Runtime.
        /// </summary>
        [DataMember]
        public string OverrideCultureName { get; set; }

        /// <summary>
        /// Not serialized, so the language list is never read from or written to the file; the
        /// culture chosen by the user travels in OverrideCultureName instead.
        /// </summary>
        [IgnoreDataMember]
        public CultureConfigItem Cultures { get; set; }

        /// <summary>
        ///     Configuration for the scheduled shutdown feature
        /// </summary>
        [DataMember]
        public ScheduledShutdownConfigItem ScheduledShutdown { get; set; }
    }

    [DataContract]
    public class CultureConfigItem
    {
        public CultureConfigItem()
        {
        }

        /// <summary>
        /// Builds a new array on every read, so callers may change the result without affecting
        /// later reads.
        /// </summary>
        public string[] SupportedCultures
        {
            get
            {
                return new string[]
                {
                    "zh", // Chinese
                    "fr-ca", // French (Canada)
                    "fr", // French
                    "de", // German
                    "it", // Italian
                    "ja", // Japanese
                    "pl", // Polish
                    "pt", // Portuguese
                    "pt-br", // Portuguese (Brazil)
                    "ru", // Russian
                    "es", // Spanish
                    "en", // USA English
                    "es-mx" // Mexican Spanish
                };
            }
        }
    }

    /// <summary>
    /// This class has no DataContract attribute, and neither has its base, so the DataMember on
    /// LogIntervalInSeconds only applies if the serializer honours it under those rules.
    /// </summary>
    public class DataLogFileConfigItem : LogFileConfigItem
    {
        public DataLogFileConfigItem()
        {
            // One data log entry every 30 seconds by default.
            LogIntervalInSeconds = 30;
        }

        [DataMember]
        public int LogIntervalInSeconds { get; set; }
    }

    [DataContract]
    public class DayOfWeekScheduleConfigItem
    {
        [DataMember]
        public DayOfWeek DayOfWeek { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public bool RepeatEnabled { get; set; }

        [DataMember]
        public short Hours { get; set; }

        [DataMember]
        public short Minutes { get; set; }

        /// <summary>
        /// Six-field Quartz-style cron string: seconds, minutes, hours, day of month, month, day of
        /// week. For Hours 22, Minutes 5 on Friday it gives "0 5 22 ? * Fri".
        /// </summary>
        public string CronExpression
        {
            get
            {
                // https://www.quartz-scheduler.org/api/2.2.0/org/quartz/CronExpression.html

                string[] cronParts = new string[]
                {
                    /* 
                     * Seconds: defaults to "0" if not defined.
                     */
                    "0",
                    /*
                     * Minutes
                     */
                    $"{this.Minutes}",
                    /*
                     * Hours
                     * NOTE: This is specified in 24-hour time.
                     */
                    $"{this.Hours}",
                    /*
                     * Day of the month
                     */
                    "?",
                    /*
                     * Month
                     * NOTE: This defaults to "*" if not defined.
                     */
                    "*",
                    /*
                     * Day of the week
                     */
                    $"{this.DayOfWeek.ToString().Substring(0, 3)}"
                };

                // The array is passed as the params argument, so its six entries fill the six
                // placeholders in order.
                return string.Format("{0} {1} {2} {3} {4} {5}", cronParts);
            }
        }
    }

    [DataContract]
    public class EmailConfigItem
    {
        public EmailConfigItem()
        {
            EmailRecipients = new List<string>();
            ServerConfiguration = new EmailServerConfiguration();
            // The low battery e-mail alert fires at 20 percent by default.
            LowBatteryAlertPercentage = 20;
            DelayInSecondsBeforeSendingEmail = 5;
        }

        [DataMember]
        public string SenderName { get; set; }

        [DataMember]
        public string SenderEmail { get; set; }

        [DataMember]
        public List<string> EmailRecipients { get; set; }

        [DataMember]
        public bool EnableEmailAlertUpsOnBattery { get; set; }

        [DataMember]
        public bool EnableEmailAlertLowBattery { get; set; }

        [DataMember]
        public int LowBatteryAlertPercentage { get; set; }

        [DataMember]
        public int DelayInSecondsBeforeSendingEmail { get; set; }

        [DataMember]
        public bool EnableEmailAlertShutdownBegins { get; set; }

        [DataMember]
        public EmailServerConfiguration ServerConfiguration { get; set; }
    }

    [DataContract]
    public class EmailServerConfiguration
    {
        public EmailServerConfiguration()
        {
            // The standard port is used by default, and 587 is kept in Port for when the standard
            // port is turned off.
            UseStandardSmtpPort = true;

            Port = 587;
        }

        [DataMember]
        public string SmtpServer { get; set; }

        [DataMember]
        public SmtpConnectionType SmtpConnectionType { get; set; }

        [DataMember]
        public bool UseStandardSmtpPort { get; set; }

        [DataMember]
        public int Port { get; set; }

        [DataMember]
        public bool UseAuthentication { get; set; }

        [DataMember]
        public string AuthenticationAccount { get; set; }

        [DataMember]
        public string AuthenticationPassword { get; set; }
    }

    /// <summary>
    /// Sizes and retention apply to each log file; the data log also uses DataLogDelimiter between
    /// its fields.
    /// </summary>
    public class LogFileConfigItem
    {
        public LogFileConfigItem()
        {
            // Roughly 3 MB per file, with at most 50 files kept, gives a ceiling of about 150 MB
            // per log.
            MaxFileSizeInBytes = 3000000;
            RollingInterval = RollingInterval.Infinite;
            RetainedFileCountLimit = 50;
            DataLogDelimiter = ",";
        }

        public long MaxFileSizeInBytes { get; set; }

        public RollingInterval RollingInterval { get; set; }

        public int RetainedFileCountLimit { get; set; }

        public string DataLogDelimiter { get; set; }
    }

    [DataContract]
    public class ScheduledShutdownConfigItem
    {
        public ScheduledShutdownConfigItem()
        {
            // One entry per day in DayOfWeek order, index 0 being Sunday. Each day starts disabled
            // with 00:00.
            DaysOfWeek = new DayOfWeekScheduleConfigItem[]
            {
                new DayOfWeekScheduleConfigItem { DayOfWeek = DayOfWeek.Sunday },
                new DayOfWeekScheduleConfigItem { DayOfWeek = DayOfWeek.Monday },
                new DayOfWeekScheduleConfigItem { DayOfWeek = DayOfWeek.Tuesday },
                new DayOfWeekScheduleConfigItem { DayOfWeek = DayOfWeek.Wednesday },
                new DayOfWeekScheduleConfigItem { DayOfWeek = DayOfWeek.Thursday },
                new DayOfWeekScheduleConfigItem { DayOfWeek = DayOfWeek.Friday },
                new DayOfWeekScheduleConfigItem { DayOfWeek = DayOfWeek.Saturday },
            };
        }

        [DataMember]
        public DayOfWeekScheduleConfigItem[] DaysOfWeek { get; set; }
    }

    [DataContract]
    public class ServerConnectionConfigItem
    {
        public ServerConnectionConfigItem()
        {
            SnmpConnection = new SnmpConnectionConfigItem();

            // The REST port default matches MasterServerPort and the port in the SignalR address.
            MonitoringServiceRestEpaPort = 8210;
            // By default the parent may be offline for 300 seconds before that counts as lost, and
            // a notice follows after 60 seconds.
            MasterPowerAssistOfflineMaxTimeInSeconds = 300;
            NetworkTimeoutSeconds = 5;
            // Kept as a string, unlike the integer ports elsewhere.
            MasterServerPort = "8210";
            MasterPowerAssistOfflineNotifyDelayInSeconds = 60;
            HeartbeatCheckPollRateInSeconds = 5;
        }

        [DataMember]
        public int MonitoringServiceRestEpaPort { get; set; }

        [DataMember]
        public bool GetDataFromMasterPowerAssist { get; set; }

        [DataMember]
        public string MasterServerHostName { get; set; }

        [DataMember]
        public string MasterServerPort { get; set; }

        [DataMember]
        public bool ShutdownIfMasterPowerAssistIsOffline { get; set; }

        [DataMember]
        public int MasterPowerAssistOfflineMaxTimeInSeconds { get; set; }

        [DataMember]
        public int MasterPowerAssistOfflineNotifyDelayInSeconds { get; set; }

        [DataMember]
        public bool IntegrateWithOtherAltariaSoftware { get; set; }

        [DataMember]
        public int NetworkTimeoutSeconds { get; set; }

        [DataMember]
        public int HeartbeatCheckPollRateInSeconds { get; set; }

        [DataMember]
        public string AltariaSoftwareDeviceId { get; set; }

        [DataMember]
        public SnmpConnectionConfigItem SnmpConnection { get; set; }
    }

    [DataContract]
    public class ShutdownConfigItem
    {
        public ShutdownConfigItem()
        {
            ShutdownIfAllUpsLosesPower = true;
            // Shutdown by battery capacity at 20 percent is the default; the other thresholds only
            // matter for their own ShutdownType.
            ShutdownType = ShutdownType.BatteryCapacity;
            BatteryTimeRemainingMinutes = 20;
            BatteryCapacityPercent = 20;
            AfterXMinutes = 1;
        }

        [DataMember]
        public ShutdownType ShutdownType { get; set; }

        [DataMember]
        public int BatteryTimeRemainingMinutes { get; set; }

        [DataMember]
        public int BatteryCapacityPercent { get; set; }

        [DataMember]
        public int AfterXMinutes { get; set; }

        [DataMember]
        public bool ShutdownIfAllUpsLosesPower { get; set; }

        [DataMember]
        public bool MaintenanceModeActive { get; set; }

        [DataMember]
        public bool EnableScriptedShutdown { get; set; }

        [DataMember]
        public string ScriptedShutdownFilePath { get; set; }
    }

    [DataContract]
    public class SignalRConnectionConfigItem
    {
        public SignalRConnectionConfigItem()
        {
            MonitoringServiceSignalREpa = "https://localhost:8210/UpsMessageHub";
        }

        [DataMember]
        public string MonitoringServiceSignalREpa { get; set; }
    }

    [DataContract]
    public class SnmpConnectionConfigItem
    {
        /// <summary>
        /// Backing field for SupportedUpsManufacturerString.
        /// </summary>
        private string supportedUpsManufacturerString;

        public SnmpConnectionConfigItem()
        {
            SnmpTimeoutMilliseconds = 1000;
            SnmpAutoDiscoverTimeoutMilliseconds = 1000;

            SnmpUpses = new List<SnmpUpsConfigItem>();

            // Manufacturer names separated by semicolons.
            SupportedUpsManufacturerString = "Altaria;Talvelor;Velledex";
        }

        [DataMember]
        public bool GetDataFromSnmp { get; set; }

        /// <summary>
        ///     Re-tries of status polling of ups status data are controlled by <see cref="UpsPollingConfigItem.ConnectionRetryCount" /> and
        ///     the timeout period is set here
        /// </summary>
        [DataMember]
        public int SnmpTimeoutMilliseconds { get; set; }

        /// <summary>
        ///     Re-tries of finding if the ups model info are controlled by <see cref="UpsPollingConfigItem.ConnectionRetryCount" /> and
        ///     the timeout period is set here
        /// </summary>
        [DataMember]
        public int SnmpAutoDiscoverTimeoutMilliseconds { get; set; }

        /// <summary>
        ///     This is the list of SNMP compatible ups manufacturers which Power Assist should allow itself to use.
        ///     Non SNMP compatible ups manufacturers can still make use of Power Assist when using the USB connection
        /// </summary>
        [DataMember]
        public string SupportedUpsManufacturerString
        {
            get
            {
                return supportedUpsManufacturerString;
            }
            set
            {
                supportedUpsManufacturerString = value;
            }
        }

        [DataMember]
        public List<SnmpUpsConfigItem> SnmpUpses { get; set; }
    }

    [DataContract]
    public class SnmpUpsConfigItem
    {
        public SnmpUpsConfigItem()
        {
            // 161 is the standard SNMP agent port.
            Port = 161;
            // The community is stored encrypted, so this value must go through UpsRsa before use,
            // and any value set here must already be encrypted the same way.
            PublicCommunityString = UpsRsa.Encrypt("public");
        }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string PublicCommunityString { get; set; }

        [DataMember]
        public int Port { get; set; }
    }

    [DataContract]
    public class UpsPollingConfigItem
    {
        public UpsPollingConfigItem()
        {
            // Polling runs every 5 seconds with 5 retries. The SNMP timeouts apply to each of
            // those tries.
            StatusPollingIntervalInSeconds = 5;
            ConnectionRetryCount = 5;
        }

        [DataMember]
        public int StatusPollingIntervalInSeconds { get; set; }

        [DataMember]
        public int ConnectionRetryCount { get; set; }
    }

    public enum RollingInterval
    {
        Infinite,
        Year,
        Month,
        Day,
        Hour,
        Minute
    }

    public enum ShutdownType
    {
        BatteryTimeRemaining,
        BatteryCapacity,
        AfterXMinutes,
        Immediately
    }

    public enum SmtpConnectionType
    {
        None,
        SSL,
        TLS
    }
}
