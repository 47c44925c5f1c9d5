/*
 * Polling settings: a new instance reads status every 5 seconds and has a ConnectionRetryCount of
 * 5.
 */
namespace Lorlara.PowerAssist.Configuration.Data
{
    using System.Runtime.Serialization;

    [DataContract]
    public class UpsPollingConfigItem
    {
        public UpsPollingConfigItem()
        {
            StatusPollingIntervalInSeconds = 5;
            ConnectionRetryCount = 5;
        }

        [DataMember]
        public int StatusPollingIntervalInSeconds { get; set; }

        [DataMember]
        public int ConnectionRetryCount { get; set; }
    }
}
