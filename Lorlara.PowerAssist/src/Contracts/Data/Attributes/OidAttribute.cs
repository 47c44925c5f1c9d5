/*
 * Tags a property or field with one or more SNMP OIDs, given as a semicolon-separated string, plus
 * a converter choice. OidList splits that string without trimming entries. GetConverter maps the
 * choice to a shared converter instance.
 */
using Lorlara.PowerAssist.Contracts.Data.Converters;

namespace Lorlara.PowerAssist.Contracts.Data.Attributes;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
public class OidAttribute : Attribute
{
    public enum ConverterTypes
    {
        None,
        OutputSource,
        BatteryStatusToBelowRemainingCapacity,
        BatteryStatusToFullyDischarged,
        MinutesToSeconds,
        BatteryVoltageMultiplier
    }

    private readonly char[] _idSeperator = { ';' };

    /// <summary>
    /// ConverterType defaults to None, so GetConverter returns null unless a converter is named.
    /// </summary>
    public OidAttribute(string oid, ConverterTypes converterType = ConverterTypes.None)
    {
        ConverterType = converterType;
        Oid = oid;
    }

    public ConverterTypes ConverterType { get; private set; }

    public string Oid { get; private set; }

    public List<string> OidList
    {
        get
        {
            if (string.IsNullOrEmpty(Oid))
            {
                return new List<string>();
            }

            return Oid.Split(_idSeperator, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }

    /// <summary>
    /// T must match the converter's value type: bool for both battery-status converters, int for
    /// minutes-to-seconds and double for voltage. Otherwise the cast throws InvalidCastException.
    /// None yields null, and a value outside the enum throws ArgumentOutOfRangeException.
    /// </summary>
    public ISnmpConverter<T>? GetConverter<T>()
    {
        return ConverterType switch
        {
            ConverterTypes.None => null,
            ConverterTypes.BatteryStatusToBelowRemainingCapacity => (ISnmpConverter<T>)BatteryStatusToBelowRemainCapacityConverter.Instance,
            ConverterTypes.OutputSource => (ISnmpConverter<T>)SnmpOutputSourceConverter.Instance,
            ConverterTypes.BatteryStatusToFullyDischarged => (ISnmpConverter<T>)BatteryStatusToFullyDischargedConverter.Instance,
            ConverterTypes.MinutesToSeconds => (ISnmpConverter<T>)MinutesToSecondsConverter.Instance,
            ConverterTypes.BatteryVoltageMultiplier => (ISnmpConverter<T>)BatteryVoltageConverter.Instance,
            _ => throw new ArgumentOutOfRangeException($"Requested converter type of {ConverterType} is not defined!")
        };
    }
}
