/*
 * Turns one comma-separated event log line into a timestamp, severity and message, and prints them
 * back tab-separated.
 */
using System;

namespace Lorlara.PowerAssist.UpsLogging.Reading
{
    public class EventLogItem
    {
        public DateTime TimeStamp { get; set; }
        public string Severity { get; set; }
        public string Message { get; set; }

        public EventLogItem() { }

        public EventLogItem(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) { return; }

            string[] logItemParts = line.Split(',');
            // An unparsable first column leaves TimeStamp at DateTime.MinValue instead of
            // throwing.
            if (DateTime.TryParse(logItemParts[0], out DateTime dt))
            {
                TimeStamp = dt;
            }

            if (logItemParts.Length >= 4) { Severity = logItemParts[3]; }
            // Split breaks at every comma, so a message that contains a comma keeps only the text
            // before it.
            if (logItemParts.Length >= 5) { Message = logItemParts[4]; }
        }

        public override string ToString()
        {
            var sepChar = '\t';
            return $"{TimeStamp}{sepChar}{Severity}{sepChar}{Message}";
        }
    }
}
