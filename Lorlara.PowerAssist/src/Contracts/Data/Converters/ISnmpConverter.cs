/*
 * Turns a raw SNMP value object into a typed value; T is covariant.
 */
namespace Lorlara.PowerAssist.Contracts.Data.Converters;

public interface ISnmpConverter<out T>
{
    T Convert(object source);
}
