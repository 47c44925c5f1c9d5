/*
 * Identity and current status of one UPS. Some identity properties carry Oid attributes that name
 * the SNMP object each is read from. The constructor creates Status, so it is never null on a new
 * instance.
 */
namespace Lorlara.PowerAssist.Contracts.Data
{
    using System;

    using Lorlara.PowerAssist.Contracts.Data.Attributes;

    public class UpsDeviceInformation
    {
        public UpsDeviceInformation()
        {
            Status = new UpsStatus();
            // Captured once at construction; renaming the host later does not update it.
            ComputerName = System.Environment.MachineName;
        }

        public bool UpsNotCommunicating { get; set; }

        public int UpsDiscoveredOrderIdx { get; set; }

        public string UpsUniqueIdentifier { get; set; }

        public string WirelessId { get; set; }

        public string ComputerName { get; set; }

        public string Name { get; set; }

        public DateTime? LastConnectedTimeStamp { get; set; }

        [Oid(".1.3.6.1.2.1.33.1.1.2.0")]
        public string ModelNumber { get; set; }

        [Oid(".1.3.6.1.4.1.476.1.42.3.9.20.1.20.1.2.1.4244")]
        public string SerialNumber { get; set; }

        [Oid("1.3.6.1.2.1.33.1.1.3.0")]
        public string Version { get; set; }

        [Oid(".1.3.6.1.2.1.33.1.1.1.0")]
        public string Manufacturer { get; set; }

        public int VendorId { get; set; }
        
        /// <summary>
        /// Starts at -1 rather than 0, so an unset value can be told apart from 0.
        /// </summary>
        public int ConnectionTypeId { get; set; } = -1;

        public UpsStatus Status { get; set; }
    }
}
