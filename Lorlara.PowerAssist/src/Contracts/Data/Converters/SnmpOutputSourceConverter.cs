/*
 * Maps an integer SNMP output-source code to the matching UpsStatus.OutputSourceTypes value,
 * returned as an int.
 */
namespace Lorlara.PowerAssist.Contracts.Data.Converters;

//    Convert APC SNMP enum value to GUI value

public class SnmpOutputSourceConverter : ISnmpConverter<int>
{
    /// <summary>
    /// One shared instance suffices because the converter holds no state.
    /// </summary>
    public static SnmpOutputSourceConverter Instance = new();

    public int Convert(object source)
    {
        // Codes 3 to 7 map one-to-one; any other int, such as 1, yields None, while a null or
        // non-int source makes the unboxing cast throw.
        return (int)source switch
        {
            3 => (int)UpsStatus.OutputSourceTypes.Normal,
            4 => (int)UpsStatus.OutputSourceTypes.Bypass,
            5 => (int)UpsStatus.OutputSourceTypes.Battery,
            6 => (int)UpsStatus.OutputSourceTypes.Boosting,
            7 => (int)UpsStatus.OutputSourceTypes.Reducing,
            _ => (int)UpsStatus.OutputSourceTypes.None
        };
    }
}
