/*
 * SNMP connection settings: timeouts, a manufacturer string, and the list of configured SNMP UPS
 * entries, which starts empty in a new instance.
 */
namespace Lorlara.PowerAssist.Configuration.Data
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class SnmpConnectionConfigItem
    {
        /// <summary>
        /// Backing field with a plain get and set; the property adds no checks or conversion.
        /// </summary>
        private string _supportedUpsManufacturerString;

        public SnmpConnectionConfigItem()
        {
            // 1000 ms is one second, and the same value is used for both regular requests and
            // auto-discovery.
            SnmpTimeoutMilliseconds = 1000;
            SnmpAutoDiscoverTimeoutMilliseconds = 1000;
            SnmpUpses = new List<SnmpUpsConfigItem>();
            // A semicolon-separated list of three names; splitting on ';' yields the separate
            // entries.
            SupportedUpsManufacturerString = "Altaria;Talvelor;Velledex";
        }

        [DataMember]
        public int SnmpTimeoutMilliseconds { get; set; }

        [DataMember]
        public int SnmpAutoDiscoverTimeoutMilliseconds { get; set; }

        [DataMember]
        public string SupportedUpsManufacturerString
        {
            get { return _supportedUpsManufacturerString; }
            set { _supportedUpsManufacturerString = value; }
        }

        [DataMember]
        public List<SnmpUpsConfigItem> SnmpUpses { get; set; }
    }
}
