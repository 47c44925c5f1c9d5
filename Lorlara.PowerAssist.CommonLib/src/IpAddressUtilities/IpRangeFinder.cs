/*
 * Lazily yields every IPv4 address from startIp to endIp inclusive as dotted strings, and yields
 * nothing when the start is above the end. IpToUint turns each end into a big-endian number so the
 * loop can count. ReverseBytesArray then flips each value into the byte order that the
 * IPAddress(long) constructor reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;

namespace Lorlara.PowerAssist.CommonLib.IpAddressUtilities
{
  public static class IpRangeFinder
  {
    public static IEnumerable<string> GetIpRange(IPAddress startIp, IPAddress endIp)
    {
      // A wider counter, so a range that ends at 255.255.255.255 still ends.
      ulong start = IpToUint(startIp.GetAddressBytes());
      uint end = IpToUint(endIp.GetAddressBytes());
      while (start <= end)
      {
        yield return new IPAddress(Convert.ToInt64(ReverseBytesArray((uint)start))).ToString();
        start++;
      }
    }

    private static uint ReverseBytesArray(uint ip)
    {
      byte[] bytes = BitConverter.GetBytes(ip);
      return (uint)BitConverter.ToInt32(bytes.Reverse().ToArray(), 0);
    }

    private static uint IpToUint(byte[] ipBytes)
    {
      ByteConverter byteConverter = new ByteConverter();
      uint ipUint = 0;
      int shift = 24;
      foreach (byte b in ipBytes)
      {
        if (ipUint == 0)
        {
          ipUint = (uint)byteConverter.ConvertTo(b, typeof(uint)) << shift;
          shift -= 8;
          continue;
        }

        if (shift >= 8)
        {
          ipUint = ipUint + ((uint)byteConverter.ConvertTo(b, typeof(uint)) << shift);
        }
        else
        {
          ipUint += (uint)byteConverter.ConvertTo(b, typeof(uint));
        }
        shift -= 8;
      }
      return ipUint;
    }
  }
}
