namespace Lorlara.PowerAssist.Contracts.Data.Converters;

//	Tenths of Volts DC.
//  SNMP integer values only allow whole numbers, so APC/Schnieder returns a value times 10 to simulate a single decimal point number (e.g. 26.3)
//
//  Example: Requested value = '498', actual value returned is 49.8

public class BatteryVoltageConverter : ISnmpConverter<double>
{
    public static BatteryVoltageConverter Instance = new();

    public double Convert(object source)
    {
        // The source must be a boxed double; any other type throws InvalidCastException.
        return (double)source * 0.1;
    }
}
