/*
 * Bit helpers over bytes and BitArray, where bit 0 is the least significant bit in each method.
 */
using System.Collections;

namespace Lorlara.PowerAssist.CommonLib.Extensions
{
  public static class BitExtensions
  {
    public static byte GetBitByte(this byte b, int bitNumber)
    {
      return (b & (1 << bitNumber)) == 0 ? (byte)0 : (byte)1;
    }

    public static bool GetBitBool(this byte b, int bitNumber)
    {
      return b.GetBitByte(bitNumber) != 0;
    }

    public static int CombineBits(byte high, byte low)
    {
      // Expects two 0-or-1 values such as GetBitByte returns: high 1 and low 0 give 2, and both 1
      // give 3.
      return high * 2 + low;
    }

    public static ulong BitArrayToU64(this BitArray ba)
    {
      // Only the first 64 bits are read, and bit i of the array becomes bit i of the result.
      int bitCount = System.Math.Min(64, ba.Count);
      ulong result = 0uL;
      for (int i = 0; i < bitCount; i++)
      {
        if (ba.Get(i))
        {
          result |= (ulong)(1L << (i % 64));
        }
      }
      return result;
    }
  }
}
