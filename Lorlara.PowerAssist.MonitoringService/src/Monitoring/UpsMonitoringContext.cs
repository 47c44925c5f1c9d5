using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Contracts.Data;
using System;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring
{
    /// <summary>
    /// Per-UPS state kept across polling cycles.
    /// </summary>
    public class UpsMonitoringContext
    {
        private readonly int triggerEmailThresholdCount;

        /// <summary>
        /// -1 means no reading has been taken yet. Reset restores it.
        /// </summary>
        public int LastRemainingCapacityInPercent { get; set; } = -1;

        public int LastRuntimeToEmptyInSeconds { get; set; } = -1;

        private ushort triggerOnBatteryEmailCount;

        public bool AcPowerWasPresent { get; set; } = true;

        public UpsMonitoringContext(string upsUniqueIdentifier, ConfigurationData configurationData)
        {
            UpsUniqueIdentifier = upsUniqueIdentifier;
            // Integer division gives the number of polls to wait. A 30 s delay with a 10 s poll
            // gives 3. Any delay shorter than the poll gives 0. A zero poll interval throws
            // DivideByZeroException.
            triggerEmailThresholdCount = configurationData.Email.DelayInSecondsBeforeSendingEmail / configurationData.UpsPolling.StatusPollingIntervalInSeconds;
        }

        public string UpsUniqueIdentifier { get; set; }

        public bool AlreadyNotifiedOfLowBatteryCondition { get; set; }

        public bool AlreadyNotifiedOfOnBattery { get; set; }

        public UpsStatus PriorStatus { get; set; }

        public UpsDeviceInformation CurrentDeviceInformation { get; set; }

        public DateTime? LastTimeWeWroteToLog { get; set; }

        public bool TriggerShutDownMode { get; set; }

        public bool TriggerOnLowBatteryEmail { get; set; }

        public bool TriggerOnAcPowerRestoredEmail { get; set; }

        /// <summary>
        /// By default only a count that has already started advances. Pass false to start counting
        /// from zero. The ushort wraps back to 0 after 65535.
        /// </summary>
        public void IncrementOnBatteryEmailTrigger(bool onlyIncrementIfNotZero = true)
        {
            if (onlyIncrementIfNotZero && triggerOnBatteryEmailCount == 0)
            {
                return;
            }

            triggerOnBatteryEmailCount++;
        }

        /// <summary>
        /// Returns if an on battery email is appropriate to send due to delay of how long to wait before sending an email - i.e. the email owner may not care if the power is gone for 2 seconds
        /// </summary>
        public bool SendOnBatteryEmail => !OnBatteryEmailSent && (triggerOnBatteryEmailCount > 0 && triggerOnBatteryEmailCount >= triggerEmailThresholdCount);

        private bool OnBatteryEmailSent { get; set; }

        /// <summary>
        /// With true, the flag is marked sent only when an email was due. With false, the counter
        /// resets only once the threshold was reached, so a short outage keeps its partial count.
        /// </summary>
        public void SetOnBatteryEmailSent(bool sentFlag)
        {
            if (SendOnBatteryEmail & sentFlag)
            {
                OnBatteryEmailSent = true;
            }
            else if (!sentFlag)
            {
                if (triggerOnBatteryEmailCount >= triggerEmailThresholdCount)
                {
                    ResetOnBatteryEmailTrigger();
                }
            }
        }

        /// <summary>
        /// Run when ac power is restored
        /// </summary>
        public void ResetEmailTriggers()
        {
            SetOnBatteryEmailSent(false); // Reset on battery email so if the power goes out again for not long enough it will still not send off an email
            TriggerOnLowBatteryEmail = false;
        }

        public void ResetOnBatteryEmailTrigger()
        {
            triggerOnBatteryEmailCount = 0;
            OnBatteryEmailSent = false;
        }

        /// <summary>
        /// The email counters and AlreadyNotifiedOfOnBattery are left untouched here.
        /// </summary>
        public void Reset()
        {
            LastRemainingCapacityInPercent = -1;
            AcPowerWasPresent = true;
            LastRuntimeToEmptyInSeconds = -1;
            LastTimeWeWroteToLog = null;
            PriorStatus = null;
            TriggerShutDownMode = false;
            AlreadyNotifiedOfLowBatteryCondition = false; // Allow system to re-trigger after reset
        }
    }
}
