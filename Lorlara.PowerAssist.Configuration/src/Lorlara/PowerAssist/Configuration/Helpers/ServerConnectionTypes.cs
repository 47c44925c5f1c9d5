/*
 * Enumerates the kinds of server connection.
 */
namespace Lorlara.PowerAssist.Configuration.Helpers
{
    public enum ServerConnectionTypes
    {
        /// <summary>
        /// Value zero, so an unassigned field of this type reads as Unknown.
        /// </summary>
        Unknown,
        Usb,
        Clone,
        Snmp
    }
}
