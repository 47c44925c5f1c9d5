/*
 * Round-trips a string through UpsRsa and checks that IpRangeFinder lists every address of an
 * inclusive range as text.
 */
using System.Net;
using Lorlara.PowerAssist.CommonLib.IpAddressUtilities;
using Lorlara.PowerAssist.CommonLib.Security;
using Xunit;

namespace PowerAssist.Tests;

public class CommonLibTests
{
    [Fact]
    public void UpsRsa_EncryptThenDecrypt_ReturnsTheValue()
    {
        var encrypted = UpsRsa.Encrypt("s3cret community");
        Assert.NotEqual("s3cret community", encrypted);
        Assert.Equal("s3cret community", UpsRsa.Decrypt(encrypted));
    }

    [Fact]
    public void IpRangeFinder_RangeAcrossAnOctetBoundary()
    {
        var range = IpRangeFinder.GetIpRange(IPAddress.Parse("10.0.0.254"), IPAddress.Parse("10.0.1.1")).ToList();
        Assert.Equal(new[] { "10.0.0.254", "10.0.0.255", "10.0.1.0", "10.0.1.1" }, range);
        // Take(3) on a range ending at the highest IPv4 address still yields two items, so the
        // sequence stops there instead of wrapping around.
        Assert.Equal(new[] { "255.255.255.254", "255.255.255.255" }, IpRangeFinder.GetIpRange(IPAddress.Parse("255.255.255.254"), IPAddress.Parse("255.255.255.255")).Take(3));
    }
}
