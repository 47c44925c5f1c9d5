/*
 * Lists the kinds of power, connection and shutdown events that a notification can report,
 * numbered 0 through 13.
 */
namespace Lorlara.PowerAssist.Contracts.Data
{
    public enum MessageNotificationType
    {
        OnBatteryPower = 0,
        AcPowerRestored = 1,
        UnableToConnectToUps = 2,
        RetryCountExceeded = 3,
        PercentageToShutdownChanged = 4,
        MinutesToShutdownChanged = 5,
        RuntimeToEmptyInMinutesChanged = 6,
        UpsConnectionEstablished = 7,
        UnableToConnectToMasterServer = 8,
        ConnectedToMasterServer = 9,
        NoHeartbeatDetectedFromMaster = 10,
        ScheduledShutdownTriggered = 11,
        Monitoring = 12,
        /// <summary>
        /// The values are explicit, so existing numbers stay fixed. A new member should take 14.
        /// </summary>
        NoSnmpUpsDiscovered = 13,
    }
}
