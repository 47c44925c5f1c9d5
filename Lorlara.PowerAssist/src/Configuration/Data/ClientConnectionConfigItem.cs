/*
 * Holds serializable settings for reaching a remote server and for reacting when the remote side
 * goes offline. A new instance uses port 8210, a 60-second notify delay and a 300-second maximum.
 */
namespace Lorlara.PowerAssist.Configuration.Data
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ClientConnectionConfigItem
    {
        public ClientConnectionConfigItem()
        {
            RemoteServerPort = 8210;
            // Nothing here keeps the notify delay below the 300-second maximum set on the next
            // line, or ties the two values together.
            RemotePowerAssistOfflineNotifyDelayInSeconds = 60;
            RemotePowerAssistOfflineMaxTimeInSeconds = 300;
        }

        [DataMember]
        public string RemoteServerHostName { get; set; }

        [DataMember]
        public int RemoteServerPort { get; set; }

        [DataMember]
        public bool ShutdownIfRemotePowerAssistIsOffline { get; set; }

        [DataMember]
        public int RemotePowerAssistOfflineMaxTimeInSeconds { get; set; }

        [DataMember]
        public int RemotePowerAssistOfflineNotifyDelayInSeconds { get; set; }
    }
}
