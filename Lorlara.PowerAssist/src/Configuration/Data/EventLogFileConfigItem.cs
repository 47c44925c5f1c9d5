/*
 * Retention and delimiter settings for the event log. Only NumberOfDaysToRetain is a data member,
 * so the comma delimiter is not serialized and always starts from the constructor.
 */
namespace Lorlara.PowerAssist.Configuration.Data
{
    using System.Runtime.Serialization;

    [DataContract]
    public class EventLogFileConfigItem
    {
        public EventLogFileConfigItem()
        {
            NumberOfDaysToRetain = 365;
            EventLogDelimiter = ",";
        }

        [DataMember]
        public int NumberOfDaysToRetain { get; set; }

        public string EventLogDelimiter { get; set; }
    }
}
