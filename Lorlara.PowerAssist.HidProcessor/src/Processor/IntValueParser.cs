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
            prop.SetValue(status, ToTargetType(prop.PropertyType, convertedValue));
        }

        public void SetValue(ReflectionMethod setMethod, UpsStatus status, byte[] reportData, UpsHidUsageItem usageItem, double? exponent = null)
        {
            ulong value = ConvertValue(usageItem.ElementNumberOfBits, usageItem.ByteIndex, usageItem.BitIndex, reportData);
            setMethod.Invoke(status, ToTargetType(setMethod.Parameters[0].ParameterType, value));
        }

        /// <summary>
        /// A cast to int wraps values above int.MaxValue, and a short target gets a short. Enums are
        /// built from the raw number, so undefined values still come through.
        /// </summary>
        private static object ToTargetType(Type targetType, ulong value)
        {
            if (targetType.BaseType == typeof(Enum)) return Enum.ToObject(targetType, (int)value);
            if (targetType == typeof(short) || targetType == typeof(short?)) return (short)value;
            return (int)value;
        }
    }
}
