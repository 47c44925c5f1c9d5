/*
 * List of wireless host names. The constructor starts it empty, so callers can add to it without a
 * null check.
 */
namespace Lorlara.PowerAssist.Configuration.Data
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class WirelessConnectionConfigItem
    {
        public WirelessConnectionConfigItem()
        {
            HostNames = new List<string>();
        }

        [DataMember]
        public List<string> HostNames { get; set; }
    }
}
