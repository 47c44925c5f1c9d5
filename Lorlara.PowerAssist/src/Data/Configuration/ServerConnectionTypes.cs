/*
 * Lists connection sources with explicit values; FromUnknown, at 0, is the enum default.
 */
namespace Lorlara.PowerAssist.Data.Configuration;

public enum ServerConnectionTypes
{
    FromUnknown = 0,
    FromUsb = 1,
    FromServer = 2,
    FromSnmp = 3,
    FromWireless = 4
}
