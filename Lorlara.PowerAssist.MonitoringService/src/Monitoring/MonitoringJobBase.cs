/*
 * Runs periodic UPS monitoring for Quartz jobs: Execute pulls the shared services from the job
 * data map and hands them to a subclass, which uses the static helpers here. LogStatusData and
 * LogEvent write readings and events to the database through a scoped PowerAssistDbContext, and
 * mirror each one as a delimited Serilog line. CheckShutdownThresholds walks every UPS context
 * each pass, tracks AC loss and restoration, queues email trigger texts, and calls HandleShutdown
 * once the configured shutdown rule is satisfied. Much state lives on the shared
 * UpsMonitoringContext and UpsShutdownContext objects, so it carries over from one pass to the
 * next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Configuration.Helpers;
using Lorlara.PowerAssist.Configuration.Localization;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.DataManagement.Database;
using Lorlara.PowerAssist.DataManagement.Database.Entities;
using Lorlara.PowerAssist.DataManagement.Database.Enums;
using Lorlara.PowerAssist.Data.Configuration;
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.EmailService.Data;
using Lorlara.PowerAssist.MonitoringService.ClientNotification;
using Lorlara.PowerAssist.MonitoringService.MessageHub;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Lorlara.PowerAssist.MonitoringService.Extensions;
using Lorlara.PowerAssist.MonitoringService.EventServer;
using Lorlara.PowerAssist.UpsLogging;
using Lorlara.PowerAssist.UpsLogging.Data;
using LoggerFactory = Lorlara.PowerAssist.UpsLogging.LoggerFactory;
using Quartz;
using Serilog;
using Ups.MonitoringClient.Eventing.Events.Events;
using Ups.MonitoringClient.Monitoring;
using Log = Serilog.Log;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring
{
	using Ups = Lorlara.PowerAssist.DataManagement.Database.Entities.Ups;

	/// <summary>
	/// Base for Quartz monitoring jobs. Subclasses supply a name and ExecuteMonitoringJob, and
	/// reuse the logging, email and shutdown helpers below.
	/// </summary>
	public abstract class MonitoringJobBase : IJob
	{
		/// <summary>
		/// Written into the log-type column of each reading line so data-log rows can be told apart
		/// from event rows.
		/// </summary>
		private const string DataLog = "DataLog";
		/// <summary>
		/// Log-type column value for event lines written by the delimiter-based LogEvent overload.
		/// </summary>
		private const string EventLog = "EventLog";
		/// <summary>
		/// Static, so one flag is shared by every job type derived from this class: while any
		/// monitoring job runs, every other trigger returns at once.
		/// </summary>
		protected static bool JobIsRunning;
		/// <summary>
		/// Guards the check-and-set of JobIsRunning so two triggers firing together cannot both
		/// start.
		/// </summary>
		private static readonly object JobIsRunningLock = new();

		/// <summary>
		/// This is the main method that is called by the job when it is triggered. It will retrieve the necessary data from the job map and pass it to the abstract ExecuteMonitoringJob method.
		/// Each child monitoring job must implement it's own logic for the ExecuteMonitoringJob method. This is done to allow for different monitoring jobs to have different logic.
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public Task Execute(IJobExecutionContext context)
		{
			// The whole body is synchronous and always returns a completed task. Any failure,
			// including a missing map entry, is logged in the catch and never reaches Quartz.
			try
			{
				// A trigger that arrives while a run is in progress is skipped rather than queued.
				// It returns without touching the flag, because the running job owns the reset.
				lock (JobIsRunningLock)
				{
					if (JobIsRunning) return Task.CompletedTask;
					JobIsRunning = true;
				}
				// Each `is` pattern fails on a null entry as well as on a wrong type. The
				// resulting exception is caught below, which clears JobIsRunning and optionally
				// requests a job reset.
				if (!(context.JobDetail.JobDataMap["ConfigurationData"] is ConfigurationData configurationData)) throw new Exception($"The {JobName} does not contain the Configuration Data in the job map.");
				if (!(context.JobDetail.JobDataMap["IUpsEmailService"] is IUpsEmailService emailService)) throw new Exception($"The {JobName} does not contain the IUpsEmailService in the job map.");
				if (!(context.JobDetail.JobDataMap["UpsDataCollection"] is UpsDataCollection upsDataCollection)) throw new Exception($"The {JobName} does not contain the UpsDataCollection in the job map.");
				if (!(context.JobDetail.JobDataMap["UpsShutdownContext"] is UpsShutdownContext upsShutdownContext)) throw new Exception($"The {JobName} does not contain the UpsShutdownContext in the job map.");
				if (!(context.JobDetail.JobDataMap["IServiceProvider"] is IServiceProvider serviceProvider)) throw new Exception($"The {JobName} does not contain the IServiceProvider in the job map.");

				// The subclass receives the raw map too, so it can read extra entries of its own.
				ExecuteMonitoringJob(context.JobDetail.JobDataMap, configurationData, emailService, upsDataCollection, upsShutdownContext, serviceProvider);
				// Reached only when ExecuteMonitoringJob returns normally; the catch clears the
				// flag in every other case.
				JobIsRunning = false;
			}
			catch (Exception exception)
			{
				// Logged against MonitoringJobBase rather than the concrete type, so every job's
				// errors share one source context.
				Log.ForContext<MonitoringJobBase>().Error(exception, "Error during monitoring job execution");
				// Broadcast on the MVVM Light messenger, so whatever subscribes to this message
				// decides how the jobs are rebuilt.
				if (ShouldResetJobsOnException) Messenger.Default.Send(new UpsHubResetMonitoringJobRequestMessage());
				JobIsRunning = false;
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// This default result for the ShouldResetJobsOnException property is false. Override this property to return true if you want the monitoring job subsystem to rebuild all jobs if an exception is thrown during job execution.
		/// </summary>
		/// <remarks>You want to be careful using this because if you are implementing a long running job loop it may cause you to lose your place in a scan,etc.</remarks>
		protected virtual bool ShouldResetJobsOnException => false;

		/// <summary>
		/// This is the name that will be used for logging.
		/// </summary>
		/// <param name="jobName"></param>
		protected MonitoringJobBase(string jobName)
		{
			// Used only in the missing-map-entry exception messages in Execute.
			JobName = jobName;
		}

		protected string JobName { get; set; }

		/// <summary>
		/// Called once per non-overlapping trigger, with every map entry already type-checked and
		/// non-null.
		/// </summary>
		protected abstract void ExecuteMonitoringJob(JobDataMap jobMap, ConfigurationData configurationData, IUpsEmailService emailService, UpsDataCollection upsDataCollection, UpsShutdownContext upsShutdownContext, IServiceProvider serviceProvider);


		#region Data Logging

		/// <summary>
		/// Records one monitoring pass for a single UPS. For each reading it decides whether the
		/// value changed since PriorStatus (a change of value, COV). A change adds a new Reading
		/// row and a log line; an unchanged value only moves the existing row's
		/// LatestReadingTimestamp forward. All rows share one timestamp and one SaveChanges at the
		/// end.
		/// </summary>
		protected static void LogStatusData(UpsMonitoringContext monitoringStatus, ConfigurationData configurationData, IServiceProvider serviceProvider)
		{
			// Every reading in this pass gets this same timestamp, and LogDeviceInformation stamps
			// it onto the Ups as LastConnectedTimestamp. That match is what lets the next pass's
			// filtered Include find these rows again.
			DateTime ts = DateTime.Now;
			string delimiter = configurationData.Logs.DataLogFile.DataLogDelimiter;
			bool anyCov = false;
			// With no PriorStatus (first pass), every reading counts as changed, so a full set of
			// rows and log lines is written.
			bool covDetected;

			// The DbContext is scoped to this call; the Ups entity and its readings are tracked
			// only until the scope is disposed after SaveChanges.
			using var scope = serviceProvider.CreateScope();
			var dbContext = scope.ServiceProvider.GetRequiredService<PowerAssistDbContext>();

			// Must come before any LogReading call, since LogReading reads and adds to this
			// entity's Reading collection.
			Ups ups = LogDeviceInformation(monitoringStatus.CurrentDeviceInformation, ts, dbContext);

			// Compared in whole minutes through integer division. For example, 1799 s and 1740 s
			// both give 29, so no change is recorded; 1799 s to 1790 s is also 29.
			covDetected = monitoringStatus.PriorStatus == null || monitoringStatus.CurrentDeviceInformation.Status.RunTimeToEmptyInSeconds / 60 != monitoringStatus.PriorStatus.RunTimeToEmptyInSeconds / 60;
			if (covDetected) anyCov = true;
			LogReading(ReadingTypes.RunTimeToEmpty, monitoringStatus.CurrentDeviceInformation.Status.RunTimeToEmptyInSeconds / 60, delimiter, DataLog, ts, monitoringStatus.CurrentDeviceInformation, ups, covDetected);

			covDetected = monitoringStatus.PriorStatus == null || monitoringStatus.CurrentDeviceInformation.Status.RemainingCapacityInPercent != monitoringStatus.PriorStatus.RemainingCapacityInPercent;
			if (covDetected) anyCov = true;
			LogReading(ReadingTypes.RemainingCapacity, $"{monitoringStatus.CurrentDeviceInformation.Status.RemainingCapacityInPercent}", delimiter, DataLog, ts, monitoringStatus.CurrentDeviceInformation, ups, covDetected);

			covDetected = monitoringStatus.PriorStatus == null ||  monitoringStatus.CurrentDeviceInformation.Status.OutputSource != monitoringStatus.PriorStatus.OutputSource;
			if (covDetected) anyCov = true;
			string outputSource;
			// Turns the enum into a localized label, and the label string is what gets stored and
			// logged. Any value not listed falls to the Service.Unknown text.
			switch (monitoringStatus.CurrentDeviceInformation.Status.OutputSource)
			{
				case UpsStatus.OutputSourceTypes.Normal:
					outputSource = LocalizerHelper.GetLocalizedString("Service.Normal");
					break;
				case UpsStatus.OutputSourceTypes.Battery:
					outputSource = LocalizerHelper.GetLocalizedString("Service.Battery");
					break;
				case UpsStatus.OutputSourceTypes.Bypass:
					outputSource = LocalizerHelper.GetLocalizedString("Service.By Pass");
					break;
				case UpsStatus.OutputSourceTypes.Reducing:
					outputSource = LocalizerHelper.GetLocalizedString("Service.Reducing");
					break;
				case UpsStatus.OutputSourceTypes.Boosting:
					outputSource = LocalizerHelper.GetLocalizedString("Service.Boosting");
					break;
				case UpsStatus.OutputSourceTypes.ManualBypass:
					outputSource = LocalizerHelper.GetLocalizedString("Service.Manual By Pass");
					break;
				case UpsStatus.OutputSourceTypes.None:
					outputSource = LocalizerHelper.GetLocalizedString("Service.None");
					break;
				case UpsStatus.OutputSourceTypes.EcoBypass:
					outputSource = LocalizerHelper.GetLocalizedString("Service.EcoBypass");
					break;
				case UpsStatus.OutputSourceTypes.Others:
					outputSource = LocalizerHelper.GetLocalizedString("Service.Others");
					break;
				default:
					outputSource = LocalizerHelper.GetLocalizedString("Service.Unknown");
					break;
			}
			LogReading(ReadingTypes.OutputSource, outputSource, delimiter, DataLog, ts, monitoringStatus.CurrentDeviceInformation, ups, covDetected);

			// The nullable values are compared directly, but the logged text uses
			// GetValueOrDefault. A change from null to false therefore counts as a change, even
			// though both log as the false text.
			covDetected = monitoringStatus.PriorStatus == null ||  monitoringStatus.CurrentDeviceInformation.Status.IsAcPresent != monitoringStatus.PriorStatus.IsAcPresent;
			if (covDetected) anyCov = true;
			LogReading(ReadingTypes.AcPresent, monitoringStatus.CurrentDeviceInformation.Status.IsAcPresent.GetValueOrDefault().ToYesNoString(), delimiter, DataLog, ts, monitoringStatus.CurrentDeviceInformation, ups, covDetected);

			covDetected = monitoringStatus.PriorStatus == null ||  monitoringStatus.CurrentDeviceInformation.Status.IsCharging != monitoringStatus.PriorStatus.IsCharging;
			if (covDetected) anyCov = true;
			LogReading(ReadingTypes.IsCharging, monitoringStatus.CurrentDeviceInformation.Status.IsCharging.GetValueOrDefault().ToYesNoString(), delimiter, DataLog, ts, monitoringStatus.CurrentDeviceInformation, ups, covDetected);

			covDetected = monitoringStatus.PriorStatus == null ||  monitoringStatus.CurrentDeviceInformation.Status.IsUpsOn != monitoringStatus.PriorStatus.IsUpsOn;
			if (covDetected) anyCov = true;
			LogReading(ReadingTypes.IsUpsOn, monitoringStatus.CurrentDeviceInformation.Status.IsUpsOn.GetValueOrDefault().ToYesNoString(), delimiter, DataLog, ts, monitoringStatus.CurrentDeviceInformation, ups, covDetected);

			covDetected = monitoringStatus.PriorStatus == null ||  monitoringStatus.CurrentDeviceInformation.Status.IsDischarging != monitoringStatus.PriorStatus.IsDischarging;
			if (covDetected) anyCov = true;
			LogReading(ReadingTypes.IsDischarging, monitoringStatus.CurrentDeviceInformation.Status.IsDischarging.GetValueOrDefault().ToYesNoString(), delimiter, DataLog, ts, monitoringStatus.CurrentDeviceInformation, ups, covDetected);

			covDetected = monitoringStatus.PriorStatus == null ||  monitoringStatus.CurrentDeviceInformation.Status.FullyCharged != monitoringStatus.PriorStatus.FullyCharged;
			if (covDetected) anyCov = true;
			LogReading(ReadingTypes.FullyCharged, monitoringStatus.CurrentDeviceInformation.Status.FullyCharged.GetValueOrDefault().ToYesNoString(), delimiter, DataLog, ts, monitoringStatus.CurrentDeviceInformation, ups, covDetected);

			covDetected = monitoringStatus.PriorStatus == null ||  monitoringStatus.CurrentDeviceInformation.Status.FullyDischarged != monitoringStatus.PriorStatus.FullyDischarged;
			if (covDetected) anyCov = true;
			LogReading(ReadingTypes.FullyDischarged, monitoringStatus.CurrentDeviceInformation.Status.FullyDischarged.GetValueOrDefault().ToYesNoString(), delimiter, DataLog, ts, monitoringStatus.CurrentDeviceInformation, ups, covDetected);

			covDetected = monitoringStatus.PriorStatus == null ||  monitoringStatus.CurrentDeviceInformation.Status.IsInternalFailure != monitoringStatus.PriorStatus.IsInternalFailure;
			if (covDetected) anyCov = true;
			LogReading(ReadingTypes.InternalFailureDetected, monitoringStatus.CurrentDeviceInformation.Status.IsInternalFailure.GetValueOrDefault().ToYesNoString(), delimiter, DataLog, ts, monitoringStatus.CurrentDeviceInformation, ups, covDetected);

			covDetected = monitoringStatus.PriorStatus == null ||  monitoringStatus.CurrentDeviceInformation.Status.NeedsReplacement != monitoringStatus.PriorStatus.NeedsReplacement;
			if (covDetected) anyCov = true;
			LogReading(ReadingTypes.NeedsReplacement, monitoringStatus.CurrentDeviceInformation.Status.NeedsReplacement.GetValueOrDefault().ToYesNoString(), delimiter, DataLog, ts, monitoringStatus.CurrentDeviceInformation, ups, covDetected);

			covDetected = monitoringStatus.PriorStatus == null ||  monitoringStatus.CurrentDeviceInformation.Status.VoltageIsOutOfRange != monitoringStatus.PriorStatus.VoltageIsOutOfRange;
			if (covDetected) anyCov = true;
			LogReading(ReadingTypes.VoltageIsOutOfRange, monitoringStatus.CurrentDeviceInformation.Status.VoltageIsOutOfRange.GetValueOrDefault().ToYesNoString(), delimiter, DataLog, ts, monitoringStatus.CurrentDeviceInformation, ups, covDetected);

			covDetected = monitoringStatus.PriorStatus == null ||  monitoringStatus.CurrentDeviceInformation.Status.BatteryVoltage != monitoringStatus.PriorStatus.BatteryVoltage;
			if (covDetected) anyCov = true;
			// A null voltage gives a null string, which the interpolation in LogReading stores and
			// logs as empty. N2 renders two decimals in the current culture.
			LogReading(ReadingTypes.BatteryVoltage, monitoringStatus.CurrentDeviceInformation.Status.BatteryVoltage?.ToString("N2"), delimiter, DataLog, ts, monitoringStatus.CurrentDeviceInformation, ups, covDetected);

			// The voltage sets are compared by their string form, ignoring case, rather than by
			// value.
			covDetected = monitoringStatus.PriorStatus == null || string.Compare(monitoringStatus.PriorStatus.OutputVoltages.ToString(), monitoringStatus.CurrentDeviceInformation.Status.OutputVoltages.ToString(), StringComparison.InvariantCultureIgnoreCase) != 0;
			if (covDetected) anyCov = true;
			LogReading(ReadingTypes.OutputVoltage, monitoringStatus.CurrentDeviceInformation.Status.OutputVoltages.ToString(), delimiter, DataLog, ts, monitoringStatus.CurrentDeviceInformation, ups, covDetected);

			covDetected = monitoringStatus.PriorStatus == null || string.Compare(monitoringStatus.PriorStatus.InputVoltages.ToString(), monitoringStatus.CurrentDeviceInformation.Status.InputVoltages.ToString(), StringComparison.InvariantCultureIgnoreCase) != 0;
			if (covDetected) anyCov = true;
			LogReading(ReadingTypes.InputVoltage, monitoringStatus.CurrentDeviceInformation.Status.InputVoltages.ToString(), delimiter, DataLog, ts, monitoringStatus.CurrentDeviceInformation, ups, covDetected);

			covDetected = monitoringStatus.PriorStatus == null ||  monitoringStatus.CurrentDeviceInformation.Status.PercentLoad != monitoringStatus.PriorStatus.PercentLoad;
			if (covDetected) anyCov = true;
			LogReading(ReadingTypes.PercentLoad, $"{monitoringStatus.CurrentDeviceInformation.Status.PercentLoad}", delimiter, DataLog, ts, monitoringStatus.CurrentDeviceInformation, ups, covDetected);

			// Saves the Ups update and every new or touched Reading in a single call.
			dbContext.SaveChanges();

			Log.Logger.Information(anyCov ? $"UPS Monitoring Loop completed successfully for model {monitoringStatus.CurrentDeviceInformation.ModelNumber} and detected COV changes that were written to the Data Log" : $"UPS Monitoring Loop completed successfully for model {monitoringStatus.CurrentDeviceInformation.ModelNumber}, but no COV values were found");
		}

		#endregion

		/// <summary>
		/// Entry point used outside a running pass to record one event. It upserts the Ups row,
		/// adds the Event, saves, and then waits for the event server to publish an
		/// UpsEventLogUpdate. This keeps the database write ahead of the client notification.
		/// </summary>
		public static void LogEvent(EventTypes eventSeverity, string message, ConfigurationData configurationData, UpsDeviceInformation upsDevice, IServiceProvider serviceProvider)
		{
			// Unlike LogStatusData, this takes the event-log delimiter and reuses its own scope,
			// so it can be called from inside the CheckShutdownThresholds and HandleShutdown
			// loops.
			string delimiter = configurationData.Logs.EventLogFile.EventLogDelimiter;

			using var scope = serviceProvider.CreateScope();
			var dbContext = scope.ServiceProvider.GetRequiredService<PowerAssistDbContext>();

			Ups ups = LogDeviceInformation(upsDevice, DateTime.Now, dbContext);
			LogEvent(eventSeverity, message, delimiter, EventLog, DateTime.Now, upsDevice, ups);
			dbContext.SaveChanges();

			// create a notification
			EventServerBackgroundTask.PublishAsync(new UpsEventLogUpdate()).Wait();
		}

		#region Data and Event Logging

		/// <summary>
		/// Adds the event to the tracked Ups without saving; the caller owns SaveChanges. The log
		/// line fills the same six columns as reading lines, with the event type name as label and
		/// the message as value. The unit column is left empty so both line kinds stay aligned.
		/// </summary>
		protected static void LogEvent(EventTypes eventType, string message, string delimiter, string logType, DateTime timestamp, UpsDeviceInformation upsDevice, Ups ups)
		{
			ups.Event.Add(new Event { EventTypeId = eventType.Value, Timestamp = timestamp, Note = message});
			Log.Information("{timestamp:l}{Delimiter:l}{DataLogType:l}{Delimiter:l}{UpsUniqueIdentifier:l}{Delimiter:l}{ReadingLabel:l}{Delimiter:l}{ReadingValue:l}{Delimiter:l}{unitType:l}", timestamp.ToString("G"), delimiter, logType, delimiter, upsDevice.UpsUniqueIdentifier, delimiter, eventType.Name, delimiter, message, delimiter, "");
		}

		/// <summary>
		/// Writes one reading. When nothing changed and a matching row was loaded for this reading
		/// type, only that row's LatestReadingTimestamp moves, and no log line is written.
		/// Otherwise a new row is added and a localized line is logged.
		/// </summary>
		protected static void LogReading<T>(ReadingTypes readingType, T readingValue, string delimiter, string logType, DateTime timestamp, UpsDeviceInformation upsDevice, Ups ups, bool detectedCov)
		{
			if (!detectedCov)
			{
				// Only readings loaded by the filtered Include in LogDeviceInformation are visible
				// here. SingleOrDefault throws if two loaded rows share a reading type.
				var reading = ups.Reading.SingleOrDefault(r => r.ReadingTypeId == readingType.Value);

				// Without a matching row, an unchanged value still creates a new row below, so a
				// reading is never left unrecorded.
				if (reading != null)
				{
					reading.LatestReadingTimestamp = timestamp;
					return;
				}
			}

			// The stored Value is the raw text; the percent sign added below goes to the log line
			// only.
			ups.Reading.Add(new Reading {ReadingTypeId = readingType.Value, InitialReadingTimestamp = timestamp, LatestReadingTimestamp = timestamp, Value = $"{readingValue}"});

			string value = $"{readingValue}";
			// Percent readings log as, for example, 85%, while the database keeps 85.
			if (readingType.DataType == DataTypes.Percent)
				value += "%";

			var unit = LocalizerHelper.GetLocalizedString(readingType.UnitOfMeasureLabelKey);

			var label = LocalizerHelper.GetLocalizedString(readingType.LocalizedKey);

			// The template is chosen by T. The two differ only in whether ReadingValue carries
			// Serilog's :l literal format. Every other property is rendered with :l, so strings
			// appear without quotes.
			Log.Information(typeof(T) == typeof(string) ? "{timestamp:l}{Delimiter:l}{DataLogType:l}{Delimiter:l}{UpsUniqueIdentifier:l}{Delimiter:l}{ReadingLabel:l}{Delimiter:l}{ReadingValue:l}{Delimiter:l}{unitType:l}" : "{timestamp:l}{Delimiter:l}{DataLogType:l}{Delimiter:l}{UpsUniqueIdentifier:l}{Delimiter:l}{ReadingLabel:l}{Delimiter:l}{ReadingValue}{Delimiter:l}{unitType:l}", timestamp.ToString("G"), delimiter, logType, delimiter, upsDevice.UpsUniqueIdentifier, delimiter, label, delimiter, value, delimiter, unit);
		}

		#endregion

		#region Device Database Services

		/// <summary>
		/// Finds the Ups by UniqueIdentifier, or creates and adds one. It does not save; the caller
		/// does. The Include loads only readings whose LatestReadingTimestamp equals the stored
		/// LastConnectedTimestamp, which are the rows touched in the previous pass.
		/// </summary>
		protected static Ups LogDeviceInformation(UpsDeviceInformation deviceInformation, DateTime timestamp, PowerAssistDbContext dbContext)
		{
			// The query runs before LastConnectedTimestamp is updated below, so the filter
			// compares against the previous pass's value. SingleOrDefault throws if two rows share
			// the identifier.
			var existingDev = dbContext.Ups.Include(u => u.Reading.Where(r => r.LatestReadingTimestamp == r.Ups.LastConnectedTimestamp)).SingleOrDefault(u => u.UniqueIdentifier == deviceInformation.UpsUniqueIdentifier);
			if (existingDev != null)
			{
				// A null incoming name keeps any stored name and falls back to the machine name
				// only when none is stored. A non-null incoming name always overwrites the stored
				// one.
				if (deviceInformation.Name == null)
				{
					if (existingDev.Name == null) existingDev.Name = Environment.MachineName;
				}
				else
				{
					existingDev.Name = deviceInformation.Name;
				}
				existingDev.Version = deviceInformation.Version;
				existingDev.LastConnectedTimestamp = timestamp;
				return existingDev;
			}
			//Create record
			existingDev = new Ups
			{
				Manufacturer = deviceInformation.Manufacturer,
				Model = deviceInformation.ModelNumber,
				UniqueIdentifier = deviceInformation.UpsUniqueIdentifier,
				Version = deviceInformation.Version,
				Name = deviceInformation.Name ?? Environment.MachineName,
				LastConnectedTimestamp = timestamp
			};
			// Only marked for insert, so callers can add readings or events to the new entity
			// before the single SaveChanges.
			dbContext.Ups.Add(existingDev);
			return existingDev;
		}

		#endregion

		#region Email Services

		protected static void EmailOnAcPowerRestored(IUpsEmailService emailService, List<UpsTriggerNotificationItem> upsTriggerNotificationItems, List<UpsDeviceInformation> allUpsDevices, ConfigurationData configuration)
		{
			// Passes a null header, so FormatNotificationEmailContent prints each device's queued
			// trigger text (such as the AC restored note) under that device.
			HandleEmailNotifications(emailService, allUpsDevices, configuration, LocalizerHelper.GetLocalizedString("Service.Alert - AC Power Restored") ?? "", null, upsTriggerNotificationItems);
		}

		protected static void EmailOfNoMasterServerConnection(IUpsEmailService emailService, ConfigurationData configuration)
		{
			// Builds a body header with no device sections, since the device list passed below is
			// empty.
			StringBuilder msgBuilder = new StringBuilder();
			msgBuilder.Append(LocalizerHelper.GetLocalizedString("Resources.Notification.UnableToConnectToMaster.Message"));
			msgBuilder.AppendLine();
			msgBuilder.AppendLine();
			msgBuilder.AppendLine($"{LocalizerHelper.GetLocalizedString("Service.From Computer")}: {ComputerName}");

			// The empty device and trigger lists mean the email body is just this header.
			HandleEmailNotifications(emailService, new List<UpsDeviceInformation>(), configuration, LocalizerHelper.GetLocalizedString("Resources.Notification.UnableToConnectToMaster.Title") ?? "", msgBuilder.ToString(), new List<UpsTriggerNotificationItem>());
		}

		/// <summary>
		/// Skipped entirely when on-battery alerts are disabled. When every monitored UPS is in the
		/// condition, the header states when the shutdown will happen. Otherwise the header stays
		/// empty and each device's trigger text is printed instead.
		/// </summary>
		protected static void EmailOnBatteryNotification(IUpsEmailService emailService, List<UpsTriggerNotificationItem> upsTriggerNotificationItems, List<UpsDeviceInformation> upsDevices, ConfigurationData configuration, bool allDevicesInNotificationCondition, int countOfDevicesInNotificationCondition)
		{
			if (!configuration.Email.EnableEmailAlertUpsOnBattery) return;

			var sb = new StringBuilder();

			if (allDevicesInNotificationCondition)
			{
				// The header text depends on the configured shutdown rule. Immediately adds
				// nothing here, but the AppendLine after the switch still makes the header
				// non-empty, which suppresses the per-device trigger texts.
				switch (configuration.Shutdown.ShutdownType)
				{
					case ShutdownType.AfterXMinutes:
						sb.Append($"{LocalizerHelper.GetLocalizedStringNumberedParms("Service.The computer {0} will be shutdown in {1} minutes", ComputerName, configuration.Shutdown.AfterXMinutes)}");
						break;
					case ShutdownType.BatteryTimeRemaining:
						// Uses the UPS with the most runtime left. For example, 1800 s gives 30
						// minutes, and a 10-minute threshold leaves 20. If no UPS qualifies, Max
						// over nullable ints returns null.
						int? minutesRemaining = upsDevices.Where(u => !(u.Status.IsAcPresent ?? false) && u.Status.RunTimeToEmptyInSeconds.HasValue).Select(d => (d.Status.RunTimeToEmptyInSeconds / 60) - configuration.Shutdown.BatteryTimeRemainingMinutes).Max();
						// A null result does not satisfy this check, so the email still goes out
						// and prints -1 minutes. At zero or below, the whole on-battery email is
						// skipped.
						if (minutesRemaining <= 0) return;
						sb.Append($"{LocalizerHelper.GetLocalizedStringNumberedParms("Service.The computer {0} will be shutdown in {1} minutes", ComputerName, minutesRemaining??-1)}");
						break;
					case ShutdownType.BatteryCapacity:
						// Picks the single-UPS wording for zero or one device and the "both"
						// wording otherwise.
						sb.Append(upsDevices.Count <= 1
							? LocalizerHelper.GetLocalizedStringNumberedParms("Service.The computer {0} will be shutdown when the UPS battery reaches {1}%", ComputerName, configuration.Shutdown.BatteryCapacityPercent) ?? ""
							: LocalizerHelper.GetLocalizedStringNumberedParms("Service.The computer {0} will be shutdown when both of the UPS batteries reach {1}%", ComputerName, configuration.Shutdown.BatteryCapacityPercent) ?? "");
						break;
					case ShutdownType.Immediately:
						break;
					default:
						// Any unlisted shutdown type throws here before an email is sent. Execute
						// catches the exception and logs it.
						throw new ArgumentOutOfRangeException();
				}
				sb.AppendLine();
			}

			// The subject uses the single-UPS text when at most one device is in the condition and
			// the "both" text otherwise.
			HandleEmailNotifications(emailService, upsDevices, configuration, countOfDevicesInNotificationCondition <= 1 ? LocalizerHelper.GetLocalizedString("Service.Alert - UPS is Operating On Battery Power") ?? "" : LocalizerHelper.GetLocalizedString("Service.Alert - Both UPS are Operating On Battery Power") ?? "", sb.ToString(), upsTriggerNotificationItems);
		}

		public static void EmailOnShutdown(IUpsEmailService emailService, List<UpsDeviceInformation> upsDeviceInfoList, ConfigurationData configuration)
		{
			// Sent with a fixed explanatory header, so per-device trigger texts never appear in
			// the shutdown email.
			if (!configuration.Email.EnableEmailAlertShutdownBegins) return;
			HandleEmailNotifications(emailService, upsDeviceInfoList, configuration, LocalizerHelper.GetLocalizedString("Service.Alert - System Shutdown In Progress") ?? "", LocalizerHelper.GetLocalizedString("Service.In order to protect the server from a sudden loss of power. The server is automatically being shut down based on shutdown parameters in the Power Assist application. ") ?? "", new List<UpsTriggerNotificationItem>());
		}

		protected static void EmailOnLowBatteryNotification(IUpsEmailService emailService, List<UpsTriggerNotificationItem> upsTriggerNotificationItems, List<UpsDeviceInformation> upsDevices, ConfigurationData configuration)
		{
			if (!configuration.Email.EnableEmailAlertLowBattery) return;
			// An empty header makes the body list each device's queued trigger text, such as the
			// low-battery note.
			HandleEmailNotifications(emailService, upsDevices, configuration, LocalizerHelper.GetLocalizedString("Service.Alert - UPS Battery Power Low") ?? "", string.Empty, upsTriggerNotificationItems);
		}

		/// <summary>
		/// Sends one email to every configured recipient. It returns quietly when there are none,
		/// and logs rather than rethrows any failure, so email problems never abort a monitoring
		/// pass.
		/// </summary>
		public static void HandleEmailNotifications(IUpsEmailService emailService, List<UpsDeviceInformation> upsDeviceInfoList, ConfigurationData configuration, string subject, string emailHeader, List<UpsTriggerNotificationItem> triggerNotificationItems)
		{
			if (configuration.Email.EmailRecipients.Count == 0) return;

			try
			{
				var emailRecipients = new List<EmailAddress>();
				// Each recipient address doubles as its display name.
				emailRecipients.AddRange(configuration.Email.EmailRecipients.Select(x => new EmailAddress { Address = x, Name = x }));

				var emailSender = new List<EmailAddress> { new() { Address = configuration.Email.SenderEmail, Name = configuration.Email.SenderName } };

				var emailMessage = new EmailMessage
				{
					ToAddresses = emailRecipients,
					FromAddresses = emailSender,
					Subject = subject,
					Content = FormatNotificationEmailContent(upsDeviceInfoList, emailHeader, triggerNotificationItems)
				};

				emailService.Send(emailMessage, configuration.Email.ServerConfiguration);
			}
			catch (Exception ex)
			{
				Log.Logger.Error(ex, LocalizerHelper.GetLocalizedString("Service.Email Error") ?? "");
			}
		}

		/// <summary>
		/// Builds the body: an optional header, then one section per device with model, status,
		/// output source and the computer's name and address. A device's trigger text appears only
		/// when the header is null or empty.
		/// </summary>
		protected static string FormatNotificationEmailContent(List<UpsDeviceInformation> upsDeviceInfoList, string emailContentHeader, List<UpsTriggerNotificationItem> triggerNotificationItems)
		{
			var messageContentBuilder = new StringBuilder();

			if (!string.IsNullOrEmpty(emailContentHeader))
			{
				messageContentBuilder.AppendLine(emailContentHeader);
				messageContentBuilder.AppendLine();
			}

			upsDeviceInfoList.ForEach(d =>
			{
				messageContentBuilder.AppendLine($"{LocalizerHelper.GetLocalizedStringNumberedParms("Service.Ups Index", d.UpsDiscoveredOrderIdx)}");
				messageContentBuilder.AppendLine($"{LocalizerHelper.GetLocalizedString("Service.Model Number")}: {d.ModelNumber}");

				if (string.IsNullOrEmpty(emailContentHeader))
				{
					// Triggers are matched by discovery index; only the first trigger for a device
					// is shown.
					var triggerItem = triggerNotificationItems.FirstOrDefault(t => t.UpsDiscoveredOrderIdx == d.UpsDiscoveredOrderIdx);
					if (triggerItem != null)
					{
						messageContentBuilder.AppendLine();
						messageContentBuilder.AppendLine(triggerItem.EmailTrigger);
						messageContentBuilder.AppendLine();
					}
				}

				// The timestamp is taken per device when the body is built, formatted with the UI
				// culture.
				messageContentBuilder.AppendLine($"{LocalizerHelper.GetLocalizedString("Service.Current UPS Status")} - {DateTime.Now.ToString("MM/dd/yyy HH:mm:ss", System.Threading.Thread.CurrentThread.CurrentUICulture)}");
				messageContentBuilder.AppendLine($"\t{LocalizerHelper.GetLocalizedStringNumberedParms("Service.Remaining Capacity: {0}%", d.Status.RemainingCapacityInPercent)}");
				// Runtime is shown in whole minutes; for example 1500 s gives 25. A null runtime
				// prints -1.
				messageContentBuilder.AppendLine($"\t{LocalizerHelper.GetLocalizedStringNumberedParms("Service.Battery Runtime to Empty: {0} minutes", d.Status.RunTimeToEmptyInSeconds / 60 ?? -1)}");
				messageContentBuilder.AppendLine($"\t{LocalizerHelper.GetLocalizedStringNumberedParms("Service.Percent Load: {0}%", d.Status.PercentLoad)}");
				string outputSource;
				// Uses the same enum-to-label mapping as LogStatusData, so the email and the data
				// log show identical output-source text.
				switch (d.Status.OutputSource)
				{
					case UpsStatus.OutputSourceTypes.Normal:
						outputSource = LocalizerHelper.GetLocalizedString("Service.Normal");
						break;
					case UpsStatus.OutputSourceTypes.Battery:
						outputSource = LocalizerHelper.GetLocalizedString("Service.Battery");
						break;
					case UpsStatus.OutputSourceTypes.Bypass:
						outputSource = LocalizerHelper.GetLocalizedString("Service.By Pass");
						break;
					case UpsStatus.OutputSourceTypes.Reducing:
						outputSource = LocalizerHelper.GetLocalizedString("Service.Reducing");
						break;
					case UpsStatus.OutputSourceTypes.Boosting:
						outputSource = LocalizerHelper.GetLocalizedString("Service.Boosting");
						break;
					case UpsStatus.OutputSourceTypes.ManualBypass:
						outputSource = LocalizerHelper.GetLocalizedString("Service.Manual By Pass");
						break;
					case UpsStatus.OutputSourceTypes.None:
						outputSource = LocalizerHelper.GetLocalizedString("Service.None");
						break;
					case UpsStatus.OutputSourceTypes.EcoBypass:
						outputSource = LocalizerHelper.GetLocalizedString("Service.EcoBypass");
						break;
					case UpsStatus.OutputSourceTypes.Others:
						outputSource = LocalizerHelper.GetLocalizedString("Service.Others");
						break;
					default:
						outputSource = LocalizerHelper.GetLocalizedString("Service.Unknown");
						break;
				}
				messageContentBuilder.AppendLine($"\t{LocalizerHelper.GetLocalizedString("Service.Output Source")}: {outputSource}");
				messageContentBuilder.AppendLine();
				// ComputerName resolves the host name and scans network interfaces on every
				// access, and it runs once per device section.
				messageContentBuilder.AppendLine($"{LocalizerHelper.GetLocalizedString("Service.From Computer")}: {ComputerName}");
				messageContentBuilder.AppendLine();
				messageContentBuilder.AppendLine();
			});

			return messageContentBuilder.ToString();
		}

		#endregion

		/// <summary>
		/// Runs once per pass over all UPS contexts. It handles AC loss and return, queues email
		/// trigger texts, applies the configured shutdown rule, then sends the combined emails and
		/// clears the per-pass triggers. Each context's flags persist between passes and drive the
		/// edge detection.
		/// </summary>
		protected void CheckShutdownThresholds(ConfigurationData configurationData, UpsDataCollection upsDataCollection, IUpsEmailService emailService, UpsShutdownContext upsShutdownContext, IServiceProvider serviceProvider)
		{
			var notificationTriggerItems = new List<UpsTriggerNotificationItem>();

			// A return inside this lambda only ends the current context; the loop carries on with
			// the next one. Because of this, HandleShutdown can be reached for several contexts in
			// one pass.
			upsDataCollection.UpsMonitoringContexts.ForEach(s => {
				// Contexts without data or with a silent UPS are skipped, so their flags keep
				// their previous values.
				if (s.CurrentDeviceInformation == null) return;
				if (s.CurrentDeviceInformation.UpsNotCommunicating) return;

				if (s.CurrentDeviceInformation.Status.IsAcPresent ?? false)
				{
					// AC present and already known to be present means nothing changed, so nothing
					// is done.
					if (s.AcPowerWasPresent)
					{
						return;
					}

					// AC has just returned: clients are told, the context leaves shutdown mode,
					// and the shutdown message with true and zero delay is broadcast. Clearing
					// DateTimeToShutdown lets HandleShutdown set a fresh deadline on the next
					// outage.
					ClientNotificationHelper.NotifyClientAsync(MessageNotificationType.AcPowerRestored, s.CurrentDeviceInformation, upsDataCollection, configurationData).Wait();

					s.TriggerShutDownMode = false;
					s.AcPowerWasPresent = true;

					Messenger.Default.Send(new UpsSystemShutdownMessage(true, 0, false, string.Empty));
					upsShutdownContext.DateTimeToShutdown = null;

					// The restored email is queued only when an on-battery email was actually sent
					// for this outage.
					if (s.AlreadyNotifiedOfOnBattery)
					{
						s.TriggerOnAcPowerRestoredEmail = true;
						notificationTriggerItems.Add(new UpsTriggerNotificationItem{EmailTrigger = LocalizerHelper.GetLocalizedString("Service.AC Power Restored") ?? "", UpsDiscoveredOrderIdx = s.CurrentDeviceInformation.UpsDiscoveredOrderIdx});
					}

					s.ResetOnBatteryEmailTrigger();

					LogEvent(EventTypes.Informational, LocalizerHelper.GetLocalizedString("Service.AC Power Restored"), configurationData, s.CurrentDeviceInformation, serviceProvider);
					return;
				}

				// AC is absent. On the first pass after loss, clients are notified and a warning
				// event is logged. Each pass then advances the on-battery email counter, with
				// false on the transition pass and true on later passes.
				if (s.AcPowerWasPresent)
				{
					s.AcPowerWasPresent = false;
					ClientNotificationHelper.NotifyClientAsync(MessageNotificationType.OnBatteryPower, s.CurrentDeviceInformation, upsDataCollection, configurationData).Wait();

					LogEvent(EventTypes.Warning, LocalizerHelper.GetLocalizedString("Service.No AC Detected - UPS on Battery Power"), configurationData, s.CurrentDeviceInformation, serviceProvider);
					s.IncrementOnBatteryEmailTrigger(false);
				}
				else
				{
					s.IncrementOnBatteryEmailTrigger(true);
				}

				// SendOnBatteryEmail, computed by the context from that counter, decides whether
				// this pass queues the on-battery text.
				if (s.SendOnBatteryEmail) notificationTriggerItems.Add(new UpsTriggerNotificationItem { EmailTrigger = LocalizerHelper.GetLocalizedString("Service.The UPS is now supplying battery power to the equipment."), UpsDiscoveredOrderIdx = s.CurrentDeviceInformation.UpsDiscoveredOrderIdx});

				// The low-battery alert fires once, at 20 percent or below, and does not repeat
				// until AlreadyNotifiedOfLowBatteryCondition is cleared.
				if (configurationData.Email.EnableEmailAlertLowBattery && !s.AlreadyNotifiedOfLowBatteryCondition)
				{
					if (s.CurrentDeviceInformation.Status.RemainingCapacityInPercent <= 20)
					{
						s.TriggerOnLowBatteryEmail = true;
						s.AlreadyNotifiedOfLowBatteryCondition = true;

						notificationTriggerItems.Add(new UpsTriggerNotificationItem { EmailTrigger = LocalizerHelper.GetLocalizedString("Service.The UPS battery is low and will be shutting down soon") ?? "", UpsDiscoveredOrderIdx = s.CurrentDeviceInformation.UpsDiscoveredOrderIdx});
					}
				}

				switch (configurationData.Shutdown.ShutdownType)
				{
					case ShutdownType.BatteryTimeRemaining:
						// A UPS with no runtime value throws, which ends the whole pass. Execute
						// catches and logs the exception.
						if (s.CurrentDeviceInformation.Status.RunTimeToEmptyInSeconds == null) throw new Exception(LocalizerHelper.GetLocalizedString("Service.UPS does not report a Run Time To Empty value.  Cannot use a Shutdown Type of Battery Time Remaining") ?? "");
						// A runtime event is logged on the first reading (-1 sentinel) and after
						// each drop of at least 60 s. For example, with 1200 s last logged, 1140 s
						// logs and 1150 s does not.
						if (s.LastRuntimeToEmptyInSeconds == -1 || s.CurrentDeviceInformation.Status.RunTimeToEmptyInSeconds <= s.LastRuntimeToEmptyInSeconds - 60)
						{
							s.LastRuntimeToEmptyInSeconds = s.CurrentDeviceInformation.Status.RunTimeToEmptyInSeconds.Value;
							ClientNotificationHelper.NotifyClientAsync(MessageNotificationType.RuntimeToEmptyInMinutesChanged, s.CurrentDeviceInformation, upsDataCollection, configurationData).Wait();
							LogEvent(EventTypes.Informational, LocalizerHelper.GetLocalizedStringNumberedParms("Service.Runtime to empty is {0} minutes", s.CurrentDeviceInformation.Status.RunTimeToEmptyInSeconds / 60) ?? "", configurationData, s.CurrentDeviceInformation, serviceProvider);
						}
						// The threshold is compared in seconds; for example, a 10-minute setting
						// trips below 600 s.
						if (s.CurrentDeviceInformation.Status.RunTimeToEmptyInSeconds < (configurationData.Shutdown.BatteryTimeRemainingMinutes * 60))
						{
							s.TriggerShutDownMode = true;
							// This UPS is marked for shutdown either way; the shutdown itself
							// waits on the Any/All rule across all contexts.
							if (ShutdownConditionsHaveBeenMet(upsDataCollection, configurationData))
							{
								HandleShutdown(configurationData, upsDataCollection, LocalizerHelper.GetLocalizedStringNumberedParms("Service.Runtime to Empty of {0} minutes is less than {1} allowed minutes. Shutdown initiated", s.CurrentDeviceInformation.Status.RunTimeToEmptyInSeconds / 60, configurationData.Shutdown.BatteryTimeRemainingMinutes) ?? "", emailService, upsShutdownContext, serviceProvider);
								return;
							}
						}
						break;
					case ShutdownType.BatteryCapacity:
						if (s.CurrentDeviceInformation.Status.RemainingCapacityInPercent == null) throw new Exception(LocalizerHelper.GetLocalizedString("Service.UPS does not report a Remaining Capacity In Percent value.  Cannot use a Shutdown Type of Battery Capacity") ?? "");
						// Capacity events are logged in 10-point steps; for example, with 80 last
						// logged, 70 logs and 75 does not.
						if (s.LastRemainingCapacityInPercent == -1 || s.CurrentDeviceInformation.Status.RemainingCapacityInPercent <= s.LastRemainingCapacityInPercent - 10)
						{
							s.LastRemainingCapacityInPercent = s.CurrentDeviceInformation.Status.RemainingCapacityInPercent.Value;
							ClientNotificationHelper.NotifyClientAsync(MessageNotificationType.PercentageToShutdownChanged, s.CurrentDeviceInformation, upsDataCollection, configurationData).Wait();
							LogEvent(EventTypes.Warning, LocalizerHelper.GetLocalizedStringNumberedParms("Service.Battery Capacity Has Decreased To {0}%", s.CurrentDeviceInformation.Status.RemainingCapacityInPercent) ?? "", configurationData, s.CurrentDeviceInformation, serviceProvider);
						}
						if (s.CurrentDeviceInformation.Status.RemainingCapacityInPercent < configurationData.Shutdown.BatteryCapacityPercent)
						{
							s.TriggerShutDownMode = true;
							if (ShutdownConditionsHaveBeenMet(upsDataCollection, configurationData))
							{
								HandleShutdown(configurationData, upsDataCollection, LocalizerHelper.GetLocalizedStringNumberedParms("Service.Remaining Battery Capacity of {0}% is less than allowed {1}%. Shutdown initiated", s.CurrentDeviceInformation.Status.RemainingCapacityInPercent, configurationData.Shutdown.BatteryCapacityPercent) ?? "", emailService, upsShutdownContext, serviceProvider);
								return;
							}
						}
						break;
					case ShutdownType.AfterXMinutes:
						// For AfterXMinutes and Immediately, losing AC alone puts the context in
						// shutdown mode; the delay is applied later by HandleShutdown.
						s.TriggerShutDownMode = true;
						if (ShutdownConditionsHaveBeenMet(upsDataCollection, configurationData))
						{
							HandleShutdown(configurationData, upsDataCollection, $"{LocalizerHelper.GetLocalizedString("Service.No AC Detected - UPS on Battery Power")} -- {LocalizerHelper.GetLocalizedStringNumberedParms("Service.Shutdown initiated. Shutting down in {0} minutes", configurationData.Shutdown.AfterXMinutes)}", emailService, upsShutdownContext, serviceProvider);
							return;
						}
						break;
					case ShutdownType.Immediately:
						s.TriggerShutDownMode = true;
						if (ShutdownConditionsHaveBeenMet(upsDataCollection, configurationData))
						{
							HandleShutdown(configurationData, upsDataCollection, $"{LocalizerHelper.GetLocalizedString("Service.No AC Detected - UPS on Battery Power")} -- {LocalizerHelper.GetLocalizedString("Service.Shutdown initiated. Shutting down immediately")}", emailService, upsShutdownContext, serviceProvider);
							return;
						}
						break;
					default:
						// An unknown type throws inside the loop, which ends the pass; Execute
						// catches and logs it.
						throw new ArgumentException(LocalizerHelper.GetLocalizedString("Service.Unknown Shutdown Type Detected") ?? "");
				}
			});

			//send off notifications
			if (upsDataCollection.UpsMonitoringContexts.Any(m => m.TriggerOnAcPowerRestoredEmail))
			{
				// Every context's device info is passed, not just restored ones. The on-battery
				// notified flag is then cleared on all contexts.
				EmailOnAcPowerRestored(emailService, notificationTriggerItems, upsDataCollection.UpsMonitoringContexts.Select(d => d.CurrentDeviceInformation).ToList(), configurationData);
				upsDataCollection.UpsMonitoringContexts.ForEach(m =>
				{
					m.AlreadyNotifiedOfOnBattery = false;
					m.TriggerOnAcPowerRestoredEmail = false;
				});
			}

			// The email reports whether all contexts are on battery and how many are; those two
			// values pick the header and subject wording in EmailOnBatteryNotification.
			var sendOnBatteryEmailMonitors = upsDataCollection.UpsMonitoringContexts.Where(m => m.SendOnBatteryEmail).ToList();
			if (sendOnBatteryEmailMonitors.Count > 0)
			{
				EmailOnBatteryNotification(emailService, notificationTriggerItems, upsDataCollection.UpsMonitoringContexts.Select(d => d.CurrentDeviceInformation).ToList(), configurationData, upsDataCollection.UpsMonitoringContexts.All(m => m.SendOnBatteryEmail), sendOnBatteryEmailMonitors.Count);
				sendOnBatteryEmailMonitors.ForEach(m =>
				{
					m.SetOnBatteryEmailSent(true);
					m.AlreadyNotifiedOfOnBattery = true;
				});
			}
			// The low-battery email shares notificationTriggerItems, so it may also show
			// on-battery or restored texts queued for the same devices.
			if (upsDataCollection.UpsMonitoringContexts.Any(m => m.TriggerOnLowBatteryEmail)) EmailOnLowBatteryNotification(emailService, notificationTriggerItems, upsDataCollection.UpsMonitoringContexts.Select(d => d.CurrentDeviceInformation).ToList(), configurationData);

			//reset all email flags as we are done checking
			upsDataCollection.UpsMonitoringContexts.ForEach(m => m.ResetEmailTriggers());
		}

		/// <summary>
		/// Starts or repeats the shutdown notice. The first call fixes the deadline, notifies
		/// clients, logs events for every device, emails, and then broadcasts the shutdown message
		/// unless maintenance mode bypasses it. Later calls only re-notify and re-log the same
		/// deadline.
		/// </summary>
		protected void HandleShutdown(ConfigurationData configurationData, UpsDataCollection upsDataCollection, string criticalShutdownMessage, IUpsEmailService emailService, UpsShutdownContext upsShutdownContext, IServiceProvider serviceProvider)
		{
			var upsDeviceInfoList = upsDataCollection.UpsMonitoringContexts.Select(m => m.CurrentDeviceInformation).ToList();

			// Only the first call sets a deadline: AfterXMinutes from now for ShutdownType.AfterXMinutes, and
			// 5 seconds from now for every other type. Later calls keep that deadline and only
			// repeat the notice. Clearing DateTimeToShutdown when AC returns is what lets a new
			// deadline be set.
			if (upsShutdownContext.DateTimeToShutdown == null)
			{
				// For example, with AfterXMinutes set to 5, a call at 10:00:00 sets a 10:05:00
				// deadline. Every other type uses now plus 5 seconds.
				upsShutdownContext.DateTimeToShutdown = DateTime.Now.Add(configurationData.Shutdown.ShutdownType == ShutdownType.AfterXMinutes ? new TimeSpan(0, configurationData.Shutdown.AfterXMinutes, 0) : new TimeSpan(0, 0, 5));
				ClientNotificationHelper.NotifyClientOfShutdownAsync(upsShutdownContext.DateTimeToShutdown.Value, configurationData).Wait();

				upsDeviceInfoList.ForEach(d =>
				{
					LogEvent(EventTypes.Warning, $"{LocalizerHelper.GetLocalizedString("Service.Estimated Time To ShutDown is")} {upsShutdownContext.DateTimeToShutdown.Value:h:mm:ss tt}", configurationData, d, serviceProvider);
					LogEvent(EventTypes.Critical, criticalShutdownMessage, configurationData, d, serviceProvider);
				});

				EmailOnShutdown(emailService, upsDeviceInfoList, configurationData);

				// Maintenance mode still records the deadline, events and email; only the shutdown
				// message is withheld, and the bypass is logged per device.
				if (IsInMaintenanceMode(configurationData, serviceProvider))
				{
					upsDeviceInfoList.ForEach(d =>
					{
						LogEvent(EventTypes.Warning, LocalizerHelper.GetLocalizedString("Service.Initiated shutdown is bypassed -- system is in Maintenance Mode") ?? "", configurationData, d, serviceProvider);
					});
				}
				else
				{
					// shutdown sequence should be started
					Messenger.Default.Send(configurationData.Shutdown.ShutdownType == ShutdownType.AfterXMinutes
						? new UpsSystemShutdownMessage(false, (configurationData.Shutdown.AfterXMinutes * 60), configurationData.Shutdown.EnableScriptedShutdown, configurationData.Shutdown.ScriptedShutdownFilePath)
						: new UpsSystemShutdownMessage(false, 0, configurationData.Shutdown.EnableScriptedShutdown, configurationData.Shutdown.ScriptedShutdownFilePath));
				}

				return;
			}
			// Uses the Minutes component of the time since the deadline. Before the deadline that
			// value is zero or negative, so repeat calls return without re-notifying.
			if ((DateTime.Now.Subtract(upsShutdownContext.DateTimeToShutdown.Value)).Minutes < 1) return;

			ClientNotificationHelper.NotifyClientOfShutdownAsync(upsShutdownContext.DateTimeToShutdown.Value, configurationData).Wait();
			upsDeviceInfoList.ForEach(d => { LogEvent(EventTypes.Warning, $"{LocalizerHelper.GetLocalizedString("Service.Estimated Time To ShutDown is")} {upsShutdownContext.DateTimeToShutdown.Value:h:mm:ss tt}", configurationData, d, serviceProvider); });
		}

		/// <summary>
		/// A local maintenance flag wins. Otherwise the remote server is asked only when this
		/// instance takes its data from a server, and that call blocks on the result. An
		/// unsuccessful response counts as not in maintenance.
		/// </summary>
		protected bool IsInMaintenanceMode(ConfigurationData configurationData, IServiceProvider serviceProvider)
		{
			if (configurationData.Shutdown.MaintenanceModeActive) return true;
			if (ServerConnectionHelper.GetServerConnectionType(configurationData.ServerConnection) != ServerConnectionTypes.FromServer) return false;

			using (var client = new MonitoringServerClient(configurationData.ServerConnection.ClientConnection.RemoteServerHostName, configurationData.ServerConnection.ClientConnection.RemoteServerPort, configurationData.ServerConnection.NetworkTimeoutSeconds))
			{
				var response = client.IsInMaintenanceModeAsync().Result;
				return response.Succeeded && response.Data;
			}
		}

		/// <summary>
		/// With ShutdownIfAllUpsLosesPower off, one UPS in shutdown mode is enough. With it on,
		/// every context must be in shutdown mode. For example, with two UPS and one tripped, the
		/// result is true in the first case and false in the second.
		/// </summary>
		protected bool ShutdownConditionsHaveBeenMet(UpsDataCollection upsDataCollection, ConfigurationData configurationData)
		{
			if (!configurationData.Shutdown.ShutdownIfAllUpsLosesPower)
			{
				return upsDataCollection.UpsMonitoringContexts.Any(m => m.TriggerShutDownMode);
			}
			return upsDataCollection.UpsMonitoringContexts.All(m => m.TriggerShutDownMode);
		}

		/// <summary>
		/// Formats as host name, a space, then the IPv4 address in parentheses; the parentheses
		/// stay empty when GetIpAddress finds no address.
		/// </summary>
		public static string ComputerName
		{
			get
			{
				var hostName = Dns.GetHostName();
				Dns.GetHostEntry(Dns.GetHostName());
				var sb = new StringBuilder();
				sb.Append(hostName);
				sb.Append(" (");
				sb.Append(GetIpAddress());
				sb.Append(")");
				return sb.ToString();
			}
		}

		/// <summary>
		/// Scans all interfaces that are up and whose description contains neither "virtual" nor
		/// "pseudo", case-insensitive. It returns the last non-loopback IPv4 address found, or an
		/// empty string when there is none.
		/// </summary>
		private static string GetIpAddress()
		{
			var ip = String.Empty;
			foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
			{
				IPInterfaceProperties ipInterfaceProperties = networkInterface.GetIPProperties();

				if ((networkInterface.OperationalStatus == OperationalStatus.Up) && (!networkInterface.Description.ToLower().Contains("virtual")) && (!networkInterface.Description.ToLower().Contains("pseudo")))
				{
					foreach (UnicastIPAddressInformation unicastIPAddressInformation in ipInterfaceProperties.UnicastAddresses)
					{
						if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(unicastIPAddressInformation.Address))
						{
							ip = unicastIPAddressInformation.Address.ToString();
						}
					}
				}
			}
			return ip;
		}

		#region Synchronization Methods and Event Handlers
		/// <summary>
		/// Brings the context list in line with the latest device list, matching by
		/// UpsUniqueIdentifier. Existing contexts keep their state and only get new
		/// CurrentDeviceInformation. Missing devices are dropped and new ones get fresh contexts.
		/// Any change in membership rebuilds the per-UPS loggers.
		/// </summary>
		protected static void SynchronizeUpsMonitoringContext(UpsDataCollection currentCollection, List<UpsDeviceInformation> newDeviceInformationList, ConfigurationData configurationData)
		{
			bool resetLogging = false;
			// Counts the contexts. When there are none, a context is created for every device, and
			// logging is reset even if the new list is also empty.
			if (currentCollection.UpsMonitoringContexts.Select(c => c.CurrentDeviceInformation).ToList().Count == 0)
			{
				// there are no contexts currently in the collection, create one based on the list passed to the method
				newDeviceInformationList.ForEach(dev =>
				{
					currentCollection.UpsMonitoringContexts.Add(new UpsMonitoringContext(dev.UpsUniqueIdentifier, configurationData) { CurrentDeviceInformation = dev});
				});
				resetLogging = true;
			}
			else
			{
				// At this point, there are contexts already in the collection. We need to check if any of them are no longer available. If they are not, we need to remove them from the collection.
				// We also need to check if there are any new devices that need to be added to the collection.
				var notinMasterList = new List<UpsMonitoringContext>();
				currentCollection.UpsMonitoringContexts.ForEach(mc =>
				{
					if (newDeviceInformationList.Any(rd => rd.UpsUniqueIdentifier == mc.UpsUniqueIdentifier))return;
					notinMasterList.Add(mc);
					resetLogging = true;
				});

				var comparer = new UpsMonitoringContextComparer();
				// Removal relies on UpsMonitoringContextComparer for equality, and the result is a
				// new list rather than an edit in place.
				var updatedMonitoringContexts = currentCollection.UpsMonitoringContexts.Except(notinMasterList,comparer).ToList();

				foreach (var newDevice in newDeviceInformationList)
				{
					var found = false;
					// Only the first context with a matching identifier is updated.
					foreach (var mc in updatedMonitoringContexts.Where(t => newDevice.UpsUniqueIdentifier == t.UpsUniqueIdentifier))
					{
						mc.CurrentDeviceInformation = newDevice;
						found = true;
						break;
					}

					if (found) continue;
					updatedMonitoringContexts.Add(new UpsMonitoringContext(newDevice.UpsUniqueIdentifier, configurationData) { CurrentDeviceInformation = newDevice });
					resetLogging = true;
				}

				// The list is swapped only after removals and additions are complete.
				currentCollection.UpsMonitoringContexts = updatedMonitoringContexts;
			}

			if (resetLogging)
			{
				// Registers a logger entry for each remaining context with its identifier and
				// model number.
				LoggerFactory.CreateUpsLogger(false, true, currentCollection.UpsMonitoringContexts.Select(d => new UpsLogRegistrationItem { UpsUniqueIdentifier = d.UpsUniqueIdentifier, UpsModel = d.CurrentDeviceInformation.ModelNumber }).ToList(), true);
			}
		}
		#endregion
	}
}
