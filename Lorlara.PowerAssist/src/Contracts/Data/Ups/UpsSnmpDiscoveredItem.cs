/*
 * Model, serial number and IP address of one UPS found through SNMP discovery.
 */
namespace Lorlara.PowerAssist.Contracts.Data.Ups
{
    public class UpsSnmpDiscoveredItem
    {
        public string Model { get; set; }

        public string SerialNumber { get; set; }

        public string IpAddress { get; set; }
    }
}
