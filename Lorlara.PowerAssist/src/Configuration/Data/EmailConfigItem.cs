/*
 * Alert e-mail settings: sender, recipients, which events trigger a message, and the nested SMTP
 * server settings. The constructor starts with an empty recipient list and a server settings
 * object, so neither is null on a new instance. It sets the low-battery threshold at 20 percent
 * and the send delay at 5 seconds, and leaves all three alert switches off.
 */
namespace Lorlara.PowerAssist.Configuration.Data
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class EmailConfigItem
    {
        public EmailConfigItem()
        {
            EmailRecipients = new List<string>();
            ServerConfiguration = new EmailServerConfiguration();
            LowBatteryAlertPercentage = 20;
            DelayInSecondsBeforeSendingEmail = 5;
        }

        [DataMember]
        public string SenderName { get; set; }

        [DataMember]
        public string SenderEmail { get; set; }

        [DataMember]
        public List<string> EmailRecipients { get; set; }

        [DataMember]
        public bool EnableEmailAlertUpsOnBattery { get; set; }

        [DataMember]
        public bool EnableEmailAlertLowBattery { get; set; }

        [DataMember]
        public int LowBatteryAlertPercentage { get; set; }

        [DataMember]
        public int DelayInSecondsBeforeSendingEmail { get; set; }

        [DataMember]
        public bool EnableEmailAlertShutdownBegins { get; set; }

        [DataMember]
        public EmailServerConfiguration ServerConfiguration { get; set; }
    }
}
