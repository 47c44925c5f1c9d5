/*
 * Turns power and connection events for one or more UPS units into localized user-facing
 * notifications and publishes each one through EventServerBackgroundTask.PublishAsync.
 * NotifyClientAsync switches on a MessageNotificationType and awaits one private builder per type.
 * Each builder fills Level, Message, MessageNotificationType and Title from resource keys, in some
 * cases inserting numbers taken from the polled UpsDataCollection, the current device or the
 * shutdown settings, and then awaits the publish. NotifyClientOfShutdownAsync is a separate public
 * entry point for a countdown to a known shutdown time. The class keeps no state of its own, and
 * the runtime, percentage and on-battery builders can return without publishing anything when the
 * values they need are absent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Configuration.Localization;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.Contracts.Data.MessageNotifications;
using Lorlara.PowerAssist.MonitoringService.EventServer;
using Lorlara.PowerAssist.MonitoringService.Monitoring;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Ups.MonitoringClient.Eventing.Events.Events;

// ReSharper disable InconsistentNaming

namespace Lorlara.PowerAssist.MonitoringService.ClientNotification
{
    /// <summary>
    /// Static and without fields, so callers never create an instance and nothing is cached between
    /// calls. Each notification reads its strings from LocalizerHelper when it is built, which
    /// means the text follows whatever culture the localizer resolves at that moment.
    /// </summary>
    public static class ClientNotificationHelper
    {
        /// <summary>
        ///     This will use the information supplied to direct the execution of a task for sending a notification.
        /// </summary>
        /// <param name="notificationType">Used to direct the notification task.</param>
        /// <param name="currentDeviceInfo">Current UPS information.</param>
        /// <param name="upsDataCollection">The data context from the last polled UPS data.</param>
        /// <param name="configurationData"></param>
        public static async Task NotifyClientAsync(MessageNotificationType notificationType,
                                                   UpsDeviceInformation currentDeviceInfo,
                                                   UpsDataCollection upsDataCollection,
                                                   ConfigurationData configurationData)
        {
            // Each notification type maps to one sender. An unmapped value, including
            // Monitoring, which is sent through NotifyClientOfShutdownAsync instead, throws
            // here, so a new type needs its own case.
            switch (notificationType)
            {
                // The three arguments are passed through unchanged. Each builder decides for
                // itself which of them it reads, so a caller must still supply them even for types
                // whose builder ignores them.
                case MessageNotificationType.OnBatteryPower:
                    await NotifyOnBatteryPowerAsync(currentDeviceInfo, upsDataCollection, configurationData);
                    break;

                case MessageNotificationType.AcPowerRestored:
                    await NotifyAcPowerRestoredAsync(currentDeviceInfo, upsDataCollection, configurationData);
                    break;

                case MessageNotificationType.UnableToConnectToUps:
                    await NotifyUnableToConnectToUpsAsync(currentDeviceInfo, upsDataCollection, configurationData);
                    break;

                case MessageNotificationType.RetryCountExceeded:
                    await NotifyRetryCountExceededAsync(currentDeviceInfo, upsDataCollection, configurationData);
                    break;

                case MessageNotificationType.PercentageToShutdownChanged:
                    await NotifyPercentageToShutdownChangedAsync(currentDeviceInfo, upsDataCollection, configurationData);
                    break;

                case MessageNotificationType.MinutesToShutdownChanged:
                    await NotifyMinutesToShutdownChangedAsync(currentDeviceInfo, upsDataCollection, configurationData);
                    break;

                case MessageNotificationType.RuntimeToEmptyInMinutesChanged:
                    await NotifyRuntimeToEmptyInMinutesChangedAsync(currentDeviceInfo, upsDataCollection, configurationData);
                    break;

                case MessageNotificationType.UpsConnectionEstablished:
                    await NotifyUpsConnectionEstablishedAsync(currentDeviceInfo, upsDataCollection, configurationData);
                    break;

                case MessageNotificationType.UnableToConnectToMasterServer:
                    await NotifyUnableToConnectToMasterServerAsync(currentDeviceInfo, upsDataCollection, configurationData);
                    break;

                case MessageNotificationType.NoHeartbeatDetectedFromMaster:
                    await NotifyNoHeartbeatDetectedFromMasterServerAsync(currentDeviceInfo, upsDataCollection, configurationData);
                    break;

                case MessageNotificationType.ScheduledShutdownTriggered:
                    await NotifyOfScheduledShutdownAsync(currentDeviceInfo, upsDataCollection, configurationData);
                    break;

                // This builder takes no arguments, so this type is the only one where the device
                // and data arguments are never dereferenced, either here or in the builder.
                case MessageNotificationType.NoSnmpUpsDiscovered:
                    await NotifyOfNoSnmpUpsDiscoveredAsync();
                    break;

                default:
                    // The exception reaches the caller's await and nothing is published. The
                    // notificationType value is attached to the exception so the unmapped case can
                    // be identified.
                    throw new ArgumentOutOfRangeException(nameof(notificationType), notificationType, null);
            }
        }

        /// <summary>
        /// Builds an Information-level notice with fixed localized text for the case where SNMP
        /// discovery found no UPS. There are no placeholders to fill, so the message and title
        /// depend only on the resource keys.
        /// </summary>
        private static async Task NotifyOfNoSnmpUpsDiscoveredAsync()
        {
            MessageNotification messageNotification = new MessageNotification
                                                      {
                                                          Level = MessageNotification.NotificationLevel.Information,
                                                          Message = LocalizerHelper.GetLocalizedString("Resources.Notification.NoSnmpUpsDiscovered.Message"),
                                                          MessageNotificationType = MessageNotificationType.NoSnmpUpsDiscovered,
                                                          Title = LocalizerHelper.GetLocalizedString("Resources.Notification.NoSnmpUpsDiscovered.Title")
                                                      };

            // The publish is awaited rather than started and forgotten, so any exception it raises
            // propagates back through NotifyClientAsync to the caller.
            await EventServerBackgroundTask.PublishAsync(messageNotification);
        }

        /// <summary>
        /// Announces how many minutes remain until shutdownDateTime. It bypasses the switch in
        /// NotifyClientAsync and publishes with type Monitoring, which that switch has no case for.
        /// </summary>
        public static async Task NotifyClientOfShutdownAsync(DateTime shutdownDateTime, ConfigurationData configurationData)
        {
            // DateTime subtraction compares raw ticks and ignores DateTimeKind, so
            // shutdownDateTime has to be in local time to match DateTime.Now. Math.Abs gives the
            // same count for a time that has already passed. Example: a shutdown at 10:30 checked
            // at 10:05:24 gives -24.6 minutes, and Math.Abs turns that into 24.6.
            double differenceMinutes = Math.Abs((DateTime.Now - shutdownDateTime).TotalMinutes);
            // "N0" rounds to a whole number and adds the culture's group separators, so 24.6
            // prints as "25" and 1440 prints as "1,440" in an English culture. The "{minutes}"
            // token is replaced by a plain string Replace; if the localized text lacks that token,
            // the message is published without a number.
            MessageNotification messageNotification = new MessageNotification
                                                      {
                                                          Level = MessageNotification.NotificationLevel.Information,
                                                          Message = LocalizerHelper.GetLocalizedString("Resources.Notification.ShutDownTimeNotify.Message")
                                                                                   .Replace("{minutes}", differenceMinutes.ToString("N0")),
                                                          MessageNotificationType = MessageNotificationType.Monitoring,
                                                          Title = LocalizerHelper.GetLocalizedString("Resources.Notification.ShutDownTimeNotify.Title")
                                                      };

            await EventServerBackgroundTask.PublishAsync(messageNotification);
        }

        /// <summary>
        /// Information-level notice with fixed text. The device, data and configuration arguments
        /// are not read, so the message does not say which unit or which schedule caused the
        /// shutdown.
        /// </summary>
        private static async Task NotifyOfScheduledShutdownAsync(UpsDeviceInformation currentDeviceInfo, UpsDataCollection upsDataCollection, ConfigurationData configurationData)
        {
            MessageNotification messageNotification = new MessageNotification
                                                      {
                                                          Level = MessageNotification.NotificationLevel.Information,
                                                          Message = LocalizerHelper.GetLocalizedString("Resources.Notification.ShutDownScheduledNotify.Message"),
                                                          MessageNotificationType = MessageNotificationType.ScheduledShutdownTriggered,
                                                          Title = LocalizerHelper.GetLocalizedString("Resources.Notification.ShutDownScheduledNotify.Title")
                                                      };
            await EventServerBackgroundTask.PublishAsync(messageNotification);
        }

        private static async Task NotifyNoHeartbeatDetectedFromMasterServerAsync(UpsDeviceInformation currentDeviceInfo,
                                                                                 UpsDataCollection upsDataCollection,
                                                                                 ConfigurationData configurationData)
        {
            // Reported at Critical level, since a missing heartbeat from the master server is treated
            // as more serious than the warning-level UPS connection notices.
            MessageNotification messageNotification = new MessageNotification
                                                      {
                                                          Level = MessageNotification.NotificationLevel.Critical,
                                                          Message = LocalizerHelper.GetLocalizedString("Resources.Notification.ShutDownNoHeartbeatNotify.Message"),
                                                          MessageNotificationType = MessageNotificationType.NoHeartbeatDetectedFromMaster,
                                                          Title = LocalizerHelper.GetLocalizedString("Resources.Notification.ShutDownNoHeartbeatNotify.Title")
                                                      };

            // As in the other builders, the notification is complete before the awaited publish,
            // and no fields are read from the device or data arguments.
            await EventServerBackgroundTask.PublishAsync(messageNotification);
        }

        /// <summary>
        /// Builds fixed text only, with no placeholders. The type and level are the only fields
        /// that distinguish this notice from the missing-heartbeat one.
        /// </summary>
        private static async Task NotifyUnableToConnectToMasterServerAsync(UpsDeviceInformation currentDeviceInfo,
                                                                           UpsDataCollection upsDataCollection,
                                                                           ConfigurationData configuration)
        {
            // Also Critical level, matching the missing-heartbeat notice.
            MessageNotification messageNotification = new MessageNotification
                                                      {
                                                          Level = MessageNotification.NotificationLevel.Critical,
                                                          Message = LocalizerHelper.GetLocalizedString("Resources.Notification.UnableToConnectToMaster.Message"),
                                                          MessageNotificationType = MessageNotificationType.UnableToConnectToMasterServer,
                                                          Title = LocalizerHelper.GetLocalizedString("Resources.Notification.UnableToConnectToMaster.Title")
                                                      };

            await EventServerBackgroundTask.PublishAsync(messageNotification);
        }

        /// <summary>
        /// Information-level notice with fixed text. Unlike the AC-restored title, this title is
        /// not numbered by the unit's discovered index, so it does not say which UPS connected.
        /// </summary>
        private static async Task NotifyUpsConnectionEstablishedAsync(UpsDeviceInformation currentDeviceInfo, UpsDataCollection upsDataCollection, ConfigurationData configuration)
        {
            MessageNotification messageNotification = new MessageNotification
                                                      {
                                                          Level = MessageNotification.NotificationLevel.Information,
                                                          Message = LocalizerHelper.GetLocalizedString("Resources.Notification.UpsConnectionEstablished.Message"),
                                                          MessageNotificationType = MessageNotificationType.UpsConnectionEstablished,
                                                          Title = LocalizerHelper.GetLocalizedString("Resources.Notification.UpsConnectionEstablished.Title")
                                                      };

            await EventServerBackgroundTask.PublishAsync(messageNotification);
        }

        /// <summary>
        /// Chooses between a message about one unit and a message about all units. The choice
        /// depends on whether any monitored UPS still has AC power; if none does, the quoted
        /// runtime is the longest one across all units.
        /// </summary>
        private static async Task NotifyRuntimeToEmptyInMinutesChangedAsync(UpsDeviceInformation currentDeviceInfo, UpsDataCollection upsDataCollection, ConfigurationData configuration)
        {
            // Reads each context's CurrentDeviceInformation. The "== true" comparison counts only
            // units that positively report AC. An empty UpsMonitoringContexts makes Any false,
            // which sends control to the all-UPS branch, and there Max over nothing yields null
            // and the method returns.
            if (upsDataCollection.UpsMonitoringContexts.Select(u => u.CurrentDeviceInformation).Any(d => d.Status.IsAcPresent == true))
            {
                // the current device information is the UPS whose status just changed.
                if (currentDeviceInfo.Status.RunTimeToEmptyInSeconds is null)
                {
                    // Returns without publishing when the changed unit reports no runtime. There
                    // is nothing to put in the message, and no fallback to the other units is
                    // tried.
                    return;
                }

                // Seconds are turned into minutes by dividing by 60 and formatting with "N0". The
                // value is filled through the named-parameter helper under the name
                // "batteryMinutesRemaining", so the resource text must use that same name.
                string message = LocalizerHelper.GetLocalizedStringNamedParms("Resources.Notification.RuntimeToEmptyInMinutesChangedSpecificUps.Message",
                                                                              "batteryMinutesRemaining", (currentDeviceInfo.Status.RunTimeToEmptyInSeconds.Value / 60).ToString("N0"));

                // The title is filled with the unit's UpsDiscoveredOrderIdx through the
                // numbered-parameter helper, which is how the user can tell which UPS the warning
                // is about.
                await EventServerBackgroundTask.PublishAsync(new MessageNotification
                                                             {
                                                                 Level = MessageNotification.NotificationLevel.Warning,
                                                                 Message = message,
                                                                 MessageNotificationType = MessageNotificationType.RuntimeToEmptyInMinutesChanged,
                                                                 Title = LocalizerHelper.GetLocalizedStringNumberedParms("Resources.Notification.RuntimeToEmptyInMinutesChangedSpecificUps.Title",
                                                                                                                         currentDeviceInfo.UpsDiscoveredOrderIdx)
                                                             });
            }
            else
            {
                // This takes the largest runtime among units that
                // report one, so the "all UPS" message quotes the longest remaining runtime. Units
                // with no runtime value are filtered out first; if none report one, Max over the
                // nullable ints yields null rather than throwing.
                int? maxRuntimeToEmptyInSeconds = upsDataCollection.UpsMonitoringContexts.Select(u => u.CurrentDeviceInformation).Where(u => u.Status.RunTimeToEmptyInSeconds.HasValue)
                                                                   .Select(d => d.Status.RunTimeToEmptyInSeconds).Max();

                if (maxRuntimeToEmptyInSeconds is null)
                {
                    // Reached when no unit reports a runtime at all, so nothing is published.
                    return;
                }

                // maxRuntimeToEmptyInSeconds is an int?, so dividing by 60 is integer division and
                // drops the remainder before "N0" formats it. Example: 359 seconds becomes 5
                // minutes, and 3600 seconds becomes 60.
                string message = LocalizerHelper.GetLocalizedStringNamedParms("Resources.Notification.RuntimeToEmptyInMinutesChangedAllUps.Message", "batteryMinutesRemaining",
                                                                              (maxRuntimeToEmptyInSeconds.Value / 60).ToString("N0"));

                // This all-UPS title uses a plain localized string with no unit index, because the
                // quoted figure may come from a different unit than the one that changed.
                await EventServerBackgroundTask.PublishAsync(new MessageNotification
                                                             {
                                                                 Level = MessageNotification.NotificationLevel.Warning,
                                                                 Message = message,
                                                                 MessageNotificationType = MessageNotificationType.RuntimeToEmptyInMinutesChanged,
                                                                 Title = LocalizerHelper.GetLocalizedString("Resources.Notification.RuntimeToEmptyInMinutesChangedAllUps.Title")
                                                             });
            }
        }

        /// <summary>
        /// Warning-level notice with fixed text. The new minute threshold is not inserted into it,
        /// so the message carries no number from the configuration or from the data.
        /// </summary>
        private static async Task NotifyMinutesToShutdownChangedAsync(UpsDeviceInformation currentDeviceInfo, UpsDataCollection upsDataCollection, ConfigurationData configuration)
        {
            MessageNotification messageNotification = new MessageNotification
                                                      {
                                                          Level = MessageNotification.NotificationLevel.Warning,
                                                          Message = LocalizerHelper.GetLocalizedString("Resources.Notification.MinutesToShutdownChanged.Message"),
                                                          MessageNotificationType = MessageNotificationType.MinutesToShutdownChanged,
                                                          Title = LocalizerHelper.GetLocalizedString("Resources.Notification.MinutesToShutdownChanged.Title")
                                                      };

            await EventServerBackgroundTask.PublishAsync(messageNotification);
        }

        /// <summary>
        /// Follows the same two-branch structure as the runtime builder, but uses remaining
        /// capacity in percent and, in the all-UPS branch, also quotes the configured shutdown
        /// percentage.
        /// </summary>
        private static async Task NotifyPercentageToShutdownChangedAsync(UpsDeviceInformation currentDeviceInfo, UpsDataCollection upsDataCollection, ConfigurationData configuration)
        {
            // The same test as in the runtime builder: if any unit positively reports AC, the
            // message names only the unit that changed.
            if (upsDataCollection.UpsMonitoringContexts.Select(u => u.CurrentDeviceInformation).Any(d => d.Status.IsAcPresent == true))
            {
                if (currentDeviceInfo.Status.RemainingCapacityInPercent is null)
                {
                    // When the changed unit reports no capacity there is nothing to quote, so no
                    // notification is sent.
                    return;
                }

                // The percentage is formatted with "N0" with no unit conversion. It is passed
                // under the name "batteryCapacityPercent", and the resource text must use that
                // same name.
                string message =
                    LocalizerHelper.GetLocalizedStringNamedParms("Resources.Notification.PercentageToShutdownChangedSpecificUps.Message",
                                                                 "batteryCapacityPercent",
                                                                 currentDeviceInfo.Status.RemainingCapacityInPercent.Value.ToString("N0"));
                await EventServerBackgroundTask.PublishAsync(new MessageNotification
                                                             {
                                                                 Level = MessageNotification.NotificationLevel.Warning,
                                                                 Message = message,
                                                                 MessageNotificationType = MessageNotificationType.PercentageToShutdownChanged,
                                                                 Title = LocalizerHelper.GetLocalizedStringNumberedParms("Resources.Notification.PercentageToShutdownChangedSpecificUps.Title",
                                                                                                                         currentDeviceInfo.UpsDiscoveredOrderIdx)
                                                             });
            }
            else
            {
                // Units without a capacity reading are dropped first. Example: readings of 40,
                // none and 65 give 65. If no unit has a reading, or there are no units, Max
                // returns null.
                int? maxRemainingPercent = upsDataCollection.UpsMonitoringContexts.Select(u => u.CurrentDeviceInformation).Where(u => u.Status.RemainingCapacityInPercent.HasValue)
                                                                     .Select(d => d.Status.RemainingCapacityInPercent).Max();

                if (maxRemainingPercent is null)
                {
                    // No unit has a capacity reading, so nothing is published.
                    return;
                }

                // Two literal tokens are filled by string Replace instead of the named-parameter
                // helper. Example: a best unit at 65 percent with Shutdown.BatteryCapacityPercent
                // set to 20 fills "{batteryCapacityPercent}" with "65" and
                // "{shutdownRemainingPercent}" with "20". A token missing from the resource text
                // is simply left out.
                string message = LocalizerHelper.GetLocalizedString("Resources.Notification.PercentageToShutdownChanged.Message")
                                                .Replace("{batteryCapacityPercent}", maxRemainingPercent.Value.ToString("N0")).Replace("{shutdownRemainingPercent}",
                                                                                                                                                configuration
                                                                                                                                                    .Shutdown
                                                                                                                                                    .BatteryCapacityPercent
                                                                                                                                                    .ToString("N0"));

                // In this all-UPS branch the title is still numbered with
                // currentDeviceInfo.UpsDiscoveredOrderIdx, so currentDeviceInfo must be non-null
                // here even though the message is built from every unit.
                await EventServerBackgroundTask.PublishAsync(new MessageNotification
                                                             {
                                                                 Level = MessageNotification.NotificationLevel.Warning,
                                                                 Message = message,
                                                                 MessageNotificationType = MessageNotificationType.PercentageToShutdownChanged,
                                                                 Title = LocalizerHelper.GetLocalizedStringNumberedParms("Resources.Notification.PercentageToShutdownChanged.Title",
                                                                                                                         currentDeviceInfo.UpsDiscoveredOrderIdx)
                                                             });
            }
        }

        /// <summary>
        /// Warning-level notice with fixed text. The retry count and its limit are not inserted
        /// into it.
        /// </summary>
        private static async Task NotifyRetryCountExceededAsync(UpsDeviceInformation currentDeviceInfo, UpsDataCollection upsDataCollection, ConfigurationData configuration)
        {
            MessageNotification messageNotification = new MessageNotification
                                                      {
                                                          Level = MessageNotification.NotificationLevel.Warning,
                                                          Message = LocalizerHelper.GetLocalizedString("Resources.Notification.RetryCountExceeded.Message"),
                                                          MessageNotificationType = MessageNotificationType.RetryCountExceeded,
                                                          Title = LocalizerHelper.GetLocalizedString("Resources.Notification.RetryCountExceeded.Title")
                                                      };

            await EventServerBackgroundTask.PublishAsync(messageNotification);
        }

        /// <summary>
        /// Warning-level notice with fixed text. It shares the Warning level with the retry notice,
        /// whereas the two master-server notices are Critical.
        /// </summary>
        private static async Task NotifyUnableToConnectToUpsAsync(UpsDeviceInformation currentDeviceInfo, UpsDataCollection upsDataCollection, ConfigurationData configuration)
        {
            MessageNotification messageNotification = new MessageNotification
                                                      {
                                                          Level = MessageNotification.NotificationLevel.Warning,
                                                          Message = LocalizerHelper.GetLocalizedString("Resources.Notification.UnableToConnectToUps.Message"),
                                                          MessageNotificationType = MessageNotificationType.UnableToConnectToUps,
                                                          Title = LocalizerHelper.GetLocalizedString("Resources.Notification.UnableToConnectToUps.Title")
                                                      };

            await EventServerBackgroundTask.PublishAsync(messageNotification);
        }

        /// <summary>
        /// No AC check is made here, unlike the on-battery builder. The title always names the
        /// current unit by its discovered index, so currentDeviceInfo must not be null.
        /// </summary>
        private static async Task NotifyAcPowerRestoredAsync(UpsDeviceInformation currentDeviceInfo, UpsDataCollection upsDataCollection, ConfigurationData configuration)
        {
            MessageNotification messageNotification = new MessageNotification
                                                      {
                                                          Level = MessageNotification.NotificationLevel.Information,
                                                          Message = LocalizerHelper.GetLocalizedString("Resources.Notification.AcPowerRestored.Message"),
                                                          MessageNotificationType = MessageNotificationType.AcPowerRestored,
                                                          Title = LocalizerHelper.GetLocalizedStringNumberedParms("Resources.Notification.AcPowerRestored.Title",
                                                                                                                  currentDeviceInfo.UpsDiscoveredOrderIdx)
                                                      };

            await EventServerBackgroundTask.PublishAsync(messageNotification);
        }

        /// <summary>
        /// Handles two cases. When some unit still has AC, it sends a notice that names the unit
        /// that switched to battery. Otherwise it may send a notice with the estimated minutes left
        /// before a battery-time shutdown.
        /// </summary>
        private static async Task NotifyOnBatteryPowerAsync(UpsDeviceInformation currentDeviceInfo, UpsDataCollection upsDataCollection, ConfigurationData configuration)
        {
            if (upsDataCollection.UpsMonitoringContexts.Select(u => u.CurrentDeviceInformation).Any(d => d.Status.IsAcPresent == true))
            {
                // the current device information is the UPS whose status just changed.
                await EventServerBackgroundTask.PublishAsync(new MessageNotification
                                                             {
                                                                 Level = MessageNotification.NotificationLevel.Information,
                                                                 Message = LocalizerHelper.GetLocalizedString("Resources.Notification.OnBatteryPowerOneUps.Message"),
                                                                 MessageNotificationType = MessageNotificationType.OnBatteryPower,
                                                                 Title = LocalizerHelper.GetLocalizedStringNumberedParms("Resources.Notification.OnBatteryPowerSpecificUps.Title",
                                                                                                                         currentDeviceInfo.UpsDiscoveredOrderIdx)
                                                             });
                // Returning here means the shutdown estimate below is computed only when no unit
                // positively reports AC.
                return;
            }

            if (configuration.Shutdown.ShutdownType != ShutdownType.BatteryTimeRemaining)
            {
                // Every unit is on battery, but with any shutdown type other than
                // BatteryTimeRemaining no notification is sent at all.
                return;
            }

            // For each unit not reporting AC, whole minutes of runtime minus the configured
            // BatteryTimeRemainingMinutes gives that unit's margin before shutdown. A null runtime
            // lifts the result to null, and Max skips it. Example: 1500 seconds becomes 25 minus
            // 10, which is 15; 900 seconds becomes 15 minus 10, which is 5; the maximum is 15.
            // Because of integer division, 1499 seconds counts as 24 minutes.
            int? maxRemainingMinutes = upsDataCollection.UpsMonitoringContexts.Select(u => u.CurrentDeviceInformation).Where(u => u.Status.IsAcPresent != true)
                                                        .Select(d => d.Status.RunTimeToEmptyInSeconds / 60 - configuration.Shutdown.BatteryTimeRemainingMinutes).Max();

            // maxRemainingMinutes contains the maximum number of minutes that can be remaining before a shutdown occurs.

            if (!maxRemainingMinutes.HasValue || !(maxRemainingMinutes.Value > 0))
            {
                // Returns when no unit reports a runtime, or when even the best margin is zero or
                // negative. Example: 500 seconds becomes 8 minus 10, which is -2, so the threshold
                // is already reached and nothing is sent.
                return;
            }

            // Uses the same resource key as NotifyClientOfShutdownAsync, but fills the "minutes"
            // value through the named-parameter helper rather than by string Replace.
            string message = LocalizerHelper.GetLocalizedStringNamedParms("Resources.Notification.ShutDownTimeNotify.Message", "minutes", maxRemainingMinutes.Value.ToString("N0"));

            // Published with type OnBatteryPower and a generic title that has no unit index,
            // because the margin may come from whichever unit has the most runtime left.
            await EventServerBackgroundTask.PublishAsync(new MessageNotification
                                                         {
                                                             Level = MessageNotification.NotificationLevel.Information,
                                                             Message = message,
                                                             MessageNotificationType = MessageNotificationType.OnBatteryPower,
                                                             Title = LocalizerHelper.GetLocalizedString("Resources.Notification.OnBatteryPower.Title")
                                                         });
        }
    }
}
