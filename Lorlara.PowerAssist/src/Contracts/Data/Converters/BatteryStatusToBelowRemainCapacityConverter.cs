namespace Lorlara.PowerAssist.Contracts.Data.Converters;

//    Limits the number of "discharging" log entries produced during a power outage. APC claims their
//    "upsAdvBatteryCapacity" SNMP field can be zero while the UPS is still operational and supplying
//    a valid voltage and/or minutes remaining for the UPS. This allows us to distinctly capture
//    the following scenario in the logs with a unique status of "BelowRemainingCapacity" so we
//    can detect the event and log only one "discharging" event to the log.
//
//    upsAdvBatteryCapacity=0
//    upsAdvBatteryRunTimeRemaining=3007564
//    upsBasicBatteryStatus=3 (low)

public class BatteryStatusToBelowRemainCapacityConverter : ISnmpConverter<bool>
{
    protected readonly int LowBatteryStatus = 3;

    public static BatteryStatusToBelowRemainCapacityConverter Instance = new();

    public bool Convert(object source)
    {
        // The source must be a boxed int; any other type throws InvalidCastException.
        return (int)source == LowBatteryStatus;
    }
}
