namespace Lorlara.PowerAssist.Contracts.Data.Converters;

//    Converts minutes returned in an SNMP value to seconds

public class MinutesToSecondsConverter : ISnmpConverter<int>
{
    public static MinutesToSecondsConverter Instance = new();

    public int Convert(object source)
    {
        // Large inputs can overflow int without an error, because the code does not use a checked
        // context.
        return (int)source * 60;
    }
}
