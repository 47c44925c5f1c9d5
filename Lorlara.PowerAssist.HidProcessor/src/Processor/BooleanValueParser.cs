/*
 * Reads a single bit from a fetched feature report and assigns it as a nullable bool. It goes
 * either to a UpsStatus property or through a one-argument UpsStatus method.
 */
using FlashReflection;
using Lorlara.PowerAssist.CommonLib.Extensions;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.HidProcessor.Data;

namespace Lorlara.PowerAssist.HidProcessor.Processor
{
    internal class BooleanValueParser : IUpsHidValueParser
    {
        public void SetValue(ReflectionProperty prop, UpsStatus status, byte[] reportData, UpsHidUsageItem usageItem, double? exponent = null)
        {
            // Any width other than exactly 1 bit is rejected, including 0, and the exception
            // propagates to the caller's retry loop.
            if (usageItem.ElementNumberOfBits != 1)
            {
                throw new ArgumentException($"{prop.Name} is a boolean value, but Usage Item with id has a number of bits of {usageItem.ElementNumberOfBits} which is greater than 1");
            }
            // ByteIndex already accounts for the report id in byte 0. BitIndex selects the bit
            // within that byte as GetBitBool counts it.
            bool? value = reportData[usageItem.ByteIndex].GetBitBool(usageItem.BitIndex);
            prop.SetValue(status, value);
        }

        /// <summary>
        /// This applies the same width check and bit read, but passes the value to a custom set
        /// method.
        /// </summary>
        public void SetValue(ReflectionMethod setMethod, UpsStatus status, byte[] reportData, UpsHidUsageItem usageItem, double? exponent = null)
        {
            if (usageItem.ElementNumberOfBits != 1)
            {
                throw new ArgumentException($"{setMethod.Name} requires a boolean parameter, but Usage Item with id has a number of bits of {usageItem.ElementNumberOfBits} which is greater than 1");
            }
            bool? value = reportData[usageItem.ByteIndex].GetBitBool(usageItem.BitIndex);
            setMethod.Invoke(status, value);
        }
    }
}
