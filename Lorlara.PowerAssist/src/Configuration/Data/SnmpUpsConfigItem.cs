/*
 * Holds a UPS's SNMP connection settings: host, port, a version selector, and a settings block for
 * each SNMP version.
 */
namespace Lorlara.PowerAssist.Configuration.Data
{
    using System.Runtime.Serialization;

    [DataContract]
    public class SnmpUpsConfigItem
    {
        /// <summary>
        /// Returns a V1/V2 entry on port 161 with empty host and user name; a V3 block is filled in
        /// but left inactive.
        /// </summary>
        public static SnmpUpsConfigItem GetDefault()
        {
            // Unlike the constructor, which leaves HostName null, this sets HostName and the V3
            // user name to empty strings.
            return new SnmpUpsConfigItem()
                    {
                        V3Connection =
                            new SnmpV3ConnectionConfigItem()
                                {
                                    UserName = string.Empty,
                                    AuthenticationSecret = null,
                                    AuthenticationType = SnmpV3ConnectionConfigItem.Snmpv3AuthenticationTypes.None,
                                    PrivacyType = SnmpV3ConnectionConfigItem.Snmpv3PrivacyTypes.None,
                                    PrivacySecret = null
                                },
                        Port = 161,
                        SnmpVersion = SnmpUpsConfigItem.SnmpVersionTypes.V1V2,
                        V1V2Connection = new SnmpV1V2ConnectionConfigItem(),
                        HostName = string.Empty,
                    };
        }

        /// <summary>
        /// Port 161 is the standard SNMP agent port.
        /// </summary>
        public SnmpUpsConfigItem()
        {
            // DataContractSerializer does not run this constructor when reading, so members
            // missing from stored data keep type defaults such as Port 0.
            Port = 161;
            SnmpVersion = SnmpVersionTypes.V1V2;
            V1V2Connection = new SnmpV1V2ConnectionConfigItem();
            // The new V3 block gets None for both authentication and privacy types from its
            // property initializers, while its user name and secrets stay null.
            V3Connection = new SnmpV3ConnectionConfigItem();
        }

        [DataMember]
        public SnmpVersionTypes SnmpVersion { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public SnmpV1V2ConnectionConfigItem V1V2Connection { get; set; }

        [DataMember]
        public SnmpV3ConnectionConfigItem V3Connection { get; set; }

        [DataMember]
        public int Port { get; set; }

        public enum SnmpVersionTypes
        {
            /// <summary>
            /// V1V2 is the zero value, so an unset or default version reads as V1V2.
            /// </summary>
            V1V2,
            V3
        }
    }
}
