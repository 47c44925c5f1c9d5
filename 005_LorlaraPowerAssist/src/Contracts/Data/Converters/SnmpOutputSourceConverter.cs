namespace Lorlara.PowerAssist.Contracts.Data.Converters;

//    Convert APC SNMP enum value to GUI value

public class SnmpOutputSourceConverter : ISnmpConverter<int>
{
    public static SnmpOutputSourceConverter Instance = new();

    public int Convert(object source)
    {
        var value = (int)source;
        return value switch
        {
            3 => 0,
            4 => 2,
            5 => 1,
            6 => 4,
            7 => 3,
            _ => 6
        };
    }
}
