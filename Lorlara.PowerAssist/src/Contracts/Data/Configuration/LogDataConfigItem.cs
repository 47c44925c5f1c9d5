/*
 * Groups the data, diagnostic and event log file settings for serialization. The constructor gives
 * each section a default instance, so a newly built object has no null section.
 */
using System.Runtime.Serialization;
using Lorlara.PowerAssist.Configuration.Data;

namespace Lorlara.PowerAssist.Contracts.Data.Configuration;

[DataContract]
public class LogDataConfigItem
{
    public LogDataConfigItem()
    {
        DataLogFile = new DataLogFileConfigItem();
        DiagnosticLogFile = new LogFileConfigItem();
        EventLogFile = new EventLogFileConfigItem();
    }

    [DataMember]
    public DataLogFileConfigItem DataLogFile { get; set; }

    [DataMember]
    public LogFileConfigItem DiagnosticLogFile { get; set; }

    [DataMember]
    public EventLogFileConfigItem EventLogFile { get; set; }
}
