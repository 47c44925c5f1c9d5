/*
 * Picks how the program reaches UPS devices and bundles the settings for each route. The
 * constructor creates the SNMP, wireless and client connection items, so none is null on a new
 * instance. Defaults are FromUsb as the connection type, with a 5-second network timeout and a
 * 5-second heartbeat poll rate.
 */
namespace Lorlara.PowerAssist.Configuration.Data
{
    using System.Runtime.Serialization;

    using Lorlara.PowerAssist.Data.Configuration;

    [DataContract]
    public class ServerConnectionConfigItem
    {
        public ServerConnectionConfigItem()
        {
            SnmpConnection = new SnmpConnectionConfigItem();
            WirelessConnection = new WirelessConnectionConfigItem();
            ClientConnection = new ClientConnectionConfigItem();
            // 8210 matches the default RemoteServerPort in ClientConnectionConfigItem. The
            // eventing port takes the next number, 8211.
            MonitoringServiceRestEpaPort = 8210;
            MonitoringServiceEventingEpaPort = 8211;
            NetworkTimeoutSeconds = 5;
            HeartbeatCheckPollRateInSeconds = 5;
            ConnectionType = ServerConnectionTypes.FromUsb;
        }

        [DataMember]
        public ServerConnectionTypes ConnectionType { get; set; }

        [DataMember]
        public int MonitoringServiceRestEpaPort { get; set; }
        
        [DataMember]
        public int MonitoringServiceEventingEpaPort { get; set; }
        
        [DataMember]
        public bool IntegrateWithOtherAltariaSoftware { get; set; }

        [DataMember]
        public int NetworkTimeoutSeconds { get; set; }

        [DataMember]
        public int HeartbeatCheckPollRateInSeconds { get; set; }
        
        [DataMember]
        public string AltariaSoftwareDeviceId { get; set; }

        [DataMember]
        public SnmpConnectionConfigItem SnmpConnection { get; set; }

        [DataMember]
        public WirelessConnectionConfigItem WirelessConnection { get; set; }

        [DataMember]
        public ClientConnectionConfigItem ClientConnection { get; set; }
    }
}
