/*
 * Builds the program's Serilog logger from stored configuration and finds per-UPS log files on
 * disk. CreateUpsLogger reads the rolling interval, size limit and retention count from a
 * ConfigurationClient. It can add a console sink and up to two diagnostic file sub-loggers, one
 * for the service and one for the UI, which share the same filter and settings. The built logger
 * is installed into SwitchableLogger.Instance, and Log.Logger is pointed at that instance. The
 * helpers at the end build prefix_model_id file names and search the logs folder, which
 * GetLogFolder creates on demand.
 */
using System.Linq;
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.UpsLogging.Data;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Filters;
using Serilog.Sinks.File;

using System.Collections.Generic;
using System.IO;

namespace Lorlara.PowerAssist.UpsLogging
{
   public static class LoggerFactory
   {

      /// <summary>
      /// Read only while CreateUpsLogger runs, so a change takes effect only after the logger is
      /// rebuilt.
      /// </summary>
      public static bool LogToConsole { get; set; }

      internal const string FileNamePrefixDataLog = "DataLog";
      internal const string FileNamePrefixEventLog = "EventLog";

      /// <summary>
      /// The value matched against each event's DataLogType property; events carrying it are kept
      /// out of both diagnostic files.
      /// </summary>
      public const string DataLogFilterProperty = "DataLog";

      public const string EventLogFilterProperty = "EventLog";

      /// <summary>
      /// Passes an empty registration list and disposePreviousLogger false, so this overload
      /// neither disposes the existing logger nor calls Log.CloseAndFlush.
      /// </summary>
      public static void CreateUpsLogger(bool enableUIDiagnosticLogging, bool enableServiceDiagnosticLogging)
      {
         CreateUpsLogger(enableUIDiagnosticLogging, enableServiceDiagnosticLogging, new List<UpsLogRegistrationItem>(), false);
      }


      public static void CreateUpsLogger(bool enableUiDiagnosticLogging, bool enableServiceDiagnosticLogging, List<UpsLogRegistrationItem> upsLogRegistrationItems, bool disposePreviousLogger = true)
      {
         // Every configuration value is read inside this block, because the client is disposed
         // when the block ends.
         using (var configClient = new ConfigurationClient(true))
         {
            var loggingDirectory = GetLogFolder();

            var uiDiagnosticsLogPath = Path.Combine(loggingDirectory, $"PowerAssistUiDiagnostics.txt");
            var serviceDiagnosticsLogPath = Path.Combine(loggingDirectory, $"PowerAssistDiagnostics.txt");

            // Converts through the enum member name, so Enum.Parse throws ArgumentException if the
            // configured name has no matching RollingInterval member.
            var rollingDiagnosticLoginterval = (RollingInterval) System.Enum.Parse(typeof(RollingInterval), configClient.Configuration.Logs.DiagnosticLogFile.RollingInterval.ToString());

            var loggerConfig = new LoggerConfiguration();

            if (LogToConsole)
            {
               loggerConfig.WriteTo.Console();
            }

            if (enableServiceDiagnosticLogging)
            {
               loggerConfig
                  // Diagnostic logging
                  .WriteTo.Logger(configuration =>
                  {
                     configuration
                        .Filter.ByExcluding(Matching.WithProperty<string>("DataLogType", (d) => string.Compare(d, DataLogFilterProperty, System.StringComparison.InvariantCultureIgnoreCase) == 0))//Exclude data logging messages
                        .WriteTo.File(path: serviceDiagnosticsLogPath, restrictedToMinimumLevel: LogEventLevel.Debug, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: configClient.Configuration.Logs.DiagnosticLogFile.MaxFileSizeInBytes, rollOnFileSizeLimit: true, shared: true, rollingInterval: rollingDiagnosticLoginterval, retainedFileCountLimit: configClient.Configuration.Logs.DiagnosticLogFile.RetainedFileCountLimit / 2);
                  }, LogEventLevel.Verbose);
            }

            if (enableUiDiagnosticLogging)
            {
               loggerConfig
                  // diagnostic logging
                  .WriteTo.Logger(configuration =>
                  {
                     configuration
                        .Filter.ByExcluding(Matching.WithProperty<string>("DataLogType", (d) => string.Compare(d, DataLogFilterProperty, System.StringComparison.InvariantCultureIgnoreCase) == 0))//Exclude data logging messages
                        .WriteTo.File(path: uiDiagnosticsLogPath, restrictedToMinimumLevel: LogEventLevel.Debug, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: configClient.Configuration.Logs.DiagnosticLogFile.MaxFileSizeInBytes, rollOnFileSizeLimit: true, shared: true, rollingInterval: rollingDiagnosticLoginterval, retainedFileCountLimit: configClient.Configuration.Logs.DiagnosticLogFile.RetainedFileCountLimit / 2);
                  }, LogEventLevel.Verbose);
            }

            // The new logger is installed before the static logger is closed, so SwitchableLogger
            // already holds a live logger when Log.Logger is reassigned.
            SwitchableLogger.Instance.Set(loggerConfig.CreateLogger(), disposeExisting: disposePreviousLogger);

            if (disposePreviousLogger)
            {
               Log.CloseAndFlush();
            }

            // Log.CloseAndFlush leaves Log.Logger as a silent logger, so this assignment routes
            // static Log calls through the switchable instance again.
            Log.Logger = SwitchableLogger.Instance;
         }         
      }

      private static string GetLogFolder()
      {
         var loggingDirectory = Path.Combine(ConfigurationClient.GetConfigFolder().FullName, "logs");
         if (!Directory.Exists(loggingDirectory))
         {
            // Each file lookup also calls this method, so Directory.GetFiles never searches a
            // folder that does not exist.
            Directory.CreateDirectory(loggingDirectory);
         }
         return loggingDirectory;
      }

      internal static string GetLogFileName(string prefix, string upsModel, string upsUniqueIdentifier)
      {
         // Trims the model and removes its spaces, but uses the identifier as given: "EventLog", "
         // Smart UPS 1500 ", "A1" gives "EventLog_SmartUPS1500_A1.txt".
         return $"{prefix}_{upsModel.Trim().Replace(" ", "")}_{upsUniqueIdentifier}.txt";
      }

      internal static List<string> GetEventLogFiles(string upsModel, string upsUniqueIdentifier)
      {
         // Removes ".txt" before adding the wildcard, so the search matches the base file and any
         // file name that extends it.
         string filter = Path.GetFileNameWithoutExtension(GetLogFileName(FileNamePrefixEventLog, upsModel, upsUniqueIdentifier));
         return Directory.GetFiles(GetLogFolder(), $"{filter}*").ToList();
      }

      internal static List<string> GetDataLogFiles(string upsModel, string upsUniqueIdentifier)
      {
         string filter = Path.GetFileNameWithoutExtension(GetLogFileName(FileNamePrefixDataLog, upsModel, upsUniqueIdentifier));
         return Directory.GetFiles(GetLogFolder(), $"{filter}*").ToList();
      }
   }
}
