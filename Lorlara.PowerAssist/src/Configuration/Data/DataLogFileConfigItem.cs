/*
 * Settings for the data log. A 30-second interval gives 86400 / 30 = 2880 intervals a day, and
 * entries are kept for 365 days by default.
 */
namespace Lorlara.PowerAssist.Configuration.Data
{
    using System.Runtime.Serialization;

    [DataContract]
    public class DataLogFileConfigItem
    {
        public DataLogFileConfigItem()
        {
            LogIntervalInSeconds = 30;
            NumberOfDaysToRetain = 365;
            DataLogDelimiter = ",";
        }

        [DataMember]
        public int NumberOfDaysToRetain { get; set; }

        [DataMember]
        public int LogIntervalInSeconds { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so it is not serialized and stays the constructor's comma
        /// unless set in code.
        /// </summary>
        public string DataLogDelimiter { get; set; }
    }
}
