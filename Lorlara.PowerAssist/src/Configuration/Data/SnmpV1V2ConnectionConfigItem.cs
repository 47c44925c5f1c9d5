/*
 * Holds the single community string for SNMP v1 and v2 connections.
 */
namespace Lorlara.PowerAssist.Configuration.Data
{
    using System.Runtime.Serialization;

    [DataContract]
    public class SnmpV1V2ConnectionConfigItem
    {
        [DataMember]
        public string PublicCommunityString { get; set; }
    }
}
