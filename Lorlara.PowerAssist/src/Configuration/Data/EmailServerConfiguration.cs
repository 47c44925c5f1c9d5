/*
 * SMTP server settings for outgoing mail. A new instance has UseStandardSmtpPort set to true, Port
 * set to 587, and authentication off.
 */
namespace Lorlara.PowerAssist.Configuration.Data
{
    using System.Runtime.Serialization;

    [DataContract]
    public class EmailServerConfiguration
    {
        public EmailServerConfiguration()
        {
            UseStandardSmtpPort = true;
            // Port keeps 587 even while UseStandardSmtpPort is true. Nothing in this class links
            // the two values.
            Port = 587;
        }

        [DataMember]
        public string SmtpServer { get; set; }

        [DataMember]
        public SmtpConnectionType SmtpConnectionType { get; set; }

        [DataMember]
        public bool UseStandardSmtpPort { get; set; }

        [DataMember]
        public int Port { get; set; }

        [DataMember]
        public bool UseAuthentication { get; set; }

        [DataMember]
        public string AuthenticationAccount { get; set; }
        
        [DataMember]
        public string AuthenticationPassword { get; set; }
    }
}
