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
            // A cast to int wraps values above int.MaxValue, and a short target gets a short. Enums
            // are built from the raw number, so undefined values still come through.
            object number = prop.PropertyType == typeof(short) || prop.PropertyType == typeof(short?) ? (short)convertedValue : (int)convertedValue;
            prop.SetValue(status, prop.PropertyType.BaseType == typeof(Enum) ? Enum.ToObject(prop.PropertyType, (int)convertedValue) : number);
        }

        public void SetValue(ReflectionMethod setMethod, UpsStatus status, byte[] reportData, UpsHidUsageItem usageItem, double? exponent = null)
        {
            ulong value = ConvertValue(usageItem.ElementNumberOfBits, usageItem.ByteIndex, usageItem.BitIndex, reportData);
            object number = setMethod.Parameters[0].ParameterType == typeof(short) || setMethod.Parameters[0].ParameterType == typeof(short?) ? (short)value : (int)value;
            setMethod.Invoke(status, setMethod.Parameters[0].ParameterType.BaseType == typeof(Enum) ? Enum.ToObject(setMethod.Parameters[0].ParameterType, (int)value) : number);
        }
    }
}
