/*
 * Decodes an unsigned raw value through ValueParserBase.ConvertValue and can scale it before
 * assigning it to a UpsStatus property or passing it to a setter method.
 */
using FlashReflection;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.HidProcessor.Data;

namespace Lorlara.PowerAssist.HidProcessor.Processor
{
    internal class DoubleValueParser : ValueParserBase, IUpsHidValueParser
    {
        public void SetValue(ReflectionProperty prop, UpsStatus status, byte[] reportData, UpsHidUsageItem usageItem, double? exponent = null)
        {
            double? value = ConvertValue(usageItem.ElementNumberOfBits, usageItem.ByteIndex, usageItem.BitIndex, reportData);
            // The exponent is used as a multiplier, not as a power. For example, raw 1234 with 0.1
            // gives 123.4. With a null exponent the raw value is stored unchanged.
            if (exponent != null)
            {
                value *= exponent;
            }
            prop.SetValue(status, value);
        }

        public void SetValue(ReflectionMethod setMethod, UpsStatus status, byte[] reportData, UpsHidUsageItem usageItem, double? exponent = null)
        {
            double? value = ConvertValue(usageItem.ElementNumberOfBits, usageItem.ByteIndex, usageItem.BitIndex, reportData);
            if (exponent != null)
            {
                value *= exponent;
            }
            setMethod.Invoke(status, value);
        }
    }
}
