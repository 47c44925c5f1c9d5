using FlashReflection;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.HidProcessor.Data;

namespace Lorlara.PowerAssist.HidProcessor.Processor
{
    /// <summary>
    /// Reads an unsigned field as an int, or as an enum when the target type derives from Enum.
    /// </summary>
    internal class IntValueParser : ValueParserBase, IUpsHidValueParser
    {
        public void SetValue(ReflectionProperty prop, UpsStatus status, byte[] reportData, UpsHidUsageItem usageItem, double? exponent = null)
        {
            ulong convertedValue = ConvertValue(usageItem.ElementNumberOfBits, usageItem.ByteIndex, usageItem.BitIndex, reportData);
            // A cast to int wraps values above int.MaxValue. Enums are built from the raw number,
            // so undefined values still come through.
            prop.SetValue(status, prop.PropertyType.BaseType == typeof(Enum) ? Enum.ToObject(prop.PropertyType, (int)convertedValue) : (int)convertedValue);
        }

        public void SetValue(ReflectionMethod setMethod, UpsStatus status, byte[] reportData, UpsHidUsageItem usageItem, double? exponent = null)
        {
            ulong value = ConvertValue(usageItem.ElementNumberOfBits, usageItem.ByteIndex, usageItem.BitIndex, reportData);
            setMethod.Invoke(status, setMethod.Parameters[0].ParameterType.BaseType == typeof(Enum) ? Enum.ToObject(setMethod.Parameters[0].ParameterType, (int)value) : (int)value);
        }
    }
}
