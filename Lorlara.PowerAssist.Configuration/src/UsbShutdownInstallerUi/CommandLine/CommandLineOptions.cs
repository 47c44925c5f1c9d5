using System.Runtime.Serialization;

namespace UsbShutdownInstallerUi.CommandLine
{
    /// <summary>
    /// Options the installer accepts for the network cards and the parent server. Unset strings
    /// stay null and unset ports stay 0, so a caller cannot tell an omitted port from an explicit
    /// zero.
    /// </summary>
    [DataContract]
    public class CommandLineOptions
    {
        /// <summary>
        ///     The IP address for the primary ups NIC
        /// </summary>
        [DataMember]
        public string Net1 { get; set; }

        /// <summary>
        ///     The SNMP community for the primary ups NIC
        /// </summary>
        [DataMember]
        public string Community1 { get; set; }

        /// <summary>
        ///     The UDP port number for the primary ups NIC
        /// </summary>
        [DataMember]
        public int Port1 { get; set; }

        /// <summary>
        ///     The IP address for the ups NIC
        /// </summary>
        [DataMember]
        public string Net2 { get; set; }

        /// <summary>
        ///     The SNMP community for the ups NIC
        /// </summary>
        [DataMember]
        public string Community2 { get; set; }

        /// <summary>
        ///     The UDP port number for the ups NIC
        /// </summary>
        [DataMember]
        public int Port2 { get; set; }

        /// <summary>
        ///     The name of the parent Power Assist, if not configuring as a parent
        /// </summary>
        [DataMember]
        public string Master { get; set; }

        /// <summary>
        /// True when at least one option that selects a connection was given.
        /// </summary>
        public bool Any()
        {
            // Only the two addresses and the parent name count; communities and ports alone do not
            // make Any true, since they mean nothing without an address. Whitespace-only values
            // count as absent.
            return !string.IsNullOrWhiteSpace(Net1) || !string.IsNullOrWhiteSpace(Net2) || !string.IsNullOrWhiteSpace(Master);
        }
    }
}
