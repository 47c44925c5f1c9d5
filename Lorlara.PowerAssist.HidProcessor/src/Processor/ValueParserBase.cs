using Lorlara.PowerAssist.CommonLib.Extensions;
using System.Collections;

namespace Lorlara.PowerAssist.HidProcessor.Processor
{
    public class ValueParserBase
    {
        /// <summary>
        /// Reads a little-endian unsigned value from the buffer. Widths of 8, 16 and 24 bits ignore
        /// startingBitIndex. Any other width is read bit by bit.
        /// </summary>
        protected static ulong ConvertValue(uint numberOfBits, int startingByteIndex, int startingBitIndex, byte[] dataToConvert)
        {
            //This will look wrong if you look at values in Most Significant Byte first,
            //But if you look closely at values, then bits like 0x2D would have a numbering 
            //ordering of [0]00000130, while 0x2B,0x2C would be [1]10000000 [0]00001110
            // (highest bit is 0 not 1).
            //Likely a Altaria custom bit order to try and fit a 24 bit value in the 32bit
            //id reserved in their SystemCoreAttributes feature report...
            switch (numberOfBits)
            {
                case 0x08:
                    return dataToConvert[startingByteIndex];
                case 0x10:
                    return BitConverter.ToUInt16(dataToConvert, startingByteIndex);
                case 0x18:
                    // Example: the bytes 0x01 0x02 0x03 give 0x030201.
                    return (uint)((dataToConvert[startingByteIndex + 2] << 16) | (dataToConvert[startingByteIndex + 1] << 8) | dataToConvert[startingByteIndex]);   //Treat as a SINT24
                default:
                    var bitArray = new BitArray((int)numberOfBits);
                    var currentBitIndex = startingBitIndex;
                    for (var i = 0UL; i < numberOfBits; i++)
                    {
                        // A field that crosses into the next byte goes on reading from that byte.
                        bitArray[(int)i] = dataToConvert[startingByteIndex + currentBitIndex / 8].GetBitBool(currentBitIndex++ % 8);
                    }

                    return bitArray.BitArrayToU64();
            }
        }
    }
}
