namespace Lorlara.PowerAssist.Contracts.Data.Converters;

//    Provides a reliable log entry to log for deployments/models that do not have a
//    "upsAdvBatteryCapacity" SNMP field
//
//    upsBasicBatteryStatus=4 (depleted)

public class BatteryStatusToFullyDischargedConverter : ISnmpConverter<bool>
{
    protected readonly int BatteryDepleted = 4;

    public static BatteryStatusToFullyDischargedConverter Instance = new();

    public bool Convert(object source)
    {
        return (int)source == BatteryDepleted;
    }
}
