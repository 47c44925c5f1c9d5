/*
 * Root of the configuration tree. The constructor creates each section as its own item object, so
 * no section is null on a freshly built instance. Every member except Cultures is a data member.
 * Cultures is excluded from serialization and comes only from the instance built here or one
 * assigned in code.
 */
namespace Lorlara.PowerAssist.Configuration.Data
{
    using System.Runtime.Serialization;

    using Lorlara.PowerAssist.Contracts.Data.Configuration;

    [DataContract]
    public class ConfigurationData
    {
        public ConfigurationData()
        {
            ServerConnection = new ServerConnectionConfigItem();
            UpsPolling = new UpsPollingConfigItem();
            Email = new EmailConfigItem();
            Shutdown = new ShutdownConfigItem();
            Logs = new LogDataConfigItem();
            Cultures = new CultureConfigItem();
            ScheduledShutdown = new ScheduledShutdownConfigItem();
        }

        /// <summary>
        /// Starts null, because the constructor gives it no default.
        /// </summary>
        [DataMember]
        public string OverrideCultureName { get; set; }

        [DataMember]
        public ServerConnectionConfigItem ServerConnection { get; set; }
        
        [DataMember]
        public UpsPollingConfigItem UpsPolling { get; set; }
        
        [DataMember]
        public EmailConfigItem Email { get; set; }

        [DataMember]
        public ShutdownConfigItem Shutdown { get; set; }

        [DataMember]
        public LogDataConfigItem Logs { get; set; }
        
        /// <summary>
        /// This member is not persisted, so the supported culture list always comes from code and
        /// never from stored configuration.
        /// </summary>
        [IgnoreDataMember]
        public CultureConfigItem Cultures { get; set; }
        
        [DataMember]
        public ScheduledShutdownConfigItem ScheduledShutdown { get; set; }
    }
}
