/*
 * SNMPv3 user name and secrets, plus the chosen authentication and privacy algorithms.
 */
namespace Lorlara.PowerAssist.Configuration.Data
{
    using System.Runtime.Serialization;

    [DataContract]
    public class SnmpV3ConnectionConfigItem
    {
        /// <summary>
        /// Numbering starts at 1, so the enum's default value 0 is not a named member. The property
        /// initializers set None, so a new instance holds 1, not 0. Md5 is 2, and the values run up
        /// to Sha512 at 6.
        /// </summary>
        public enum Snmpv3AuthenticationTypes
        {
            None = 1,
            Md5,
            Sha1,
            Sha256,
            Sha384,
            Sha512
        }
        
        /// <summary>
        /// Same numbering as above: None is 1, and Des through Aes256 run from 2 to 6.
        /// </summary>
        public enum Snmpv3PrivacyTypes
        {
            None = 1,
            Des,
            Tripledes,
            Aes,
            Aes192,
            Aes256
        }

        [DataMember]
        public string AuthenticationSecret { get; set; }

        [DataMember]
        public string PrivacySecret { get; set; }

        [DataMember]
        public Snmpv3AuthenticationTypes AuthenticationType { get; set; } = Snmpv3AuthenticationTypes.None;

        [DataMember]
        public Snmpv3PrivacyTypes PrivacyType { get; set; } = Snmpv3PrivacyTypes.None;

        [DataMember]
        public string UserName { get; set; }
    }
}
