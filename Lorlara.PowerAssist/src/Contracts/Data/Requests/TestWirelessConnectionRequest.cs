/*
 * Carries the host name to test a wireless connection against.
 */
namespace Lorlara.PowerAssist.Contracts.Data.Requests;

public class TestWirelessConnectionRequest
{
    public string? HostName { get; set; }
}
