/*
 * Turns one comma-separated data log line into a timestamp plus reading type, value and unit, and
 * prints them back tab-separated.
 */
using System;

namespace Lorlara.PowerAssist.UpsLogging.Reading
{
    public class DataLogItem
    {
        public DateTime TimeStamp { get; set; }
        public string ReadingType { get; set; }
        public string Reading { get; set; }
        public string UnitType { get; set; }

        public DataLogItem() { }

        public DataLogItem(string line)
        {
            // A null or blank line leaves every property at its default: a DateTime.MinValue
            // timestamp and null strings.
            if (string.IsNullOrWhiteSpace(line)) { return; }

            string[] logItemParts = line.Split(',');
            if (DateTime.TryParse(logItemParts[0], out DateTime dt))
            {
                TimeStamp = dt;
            }

            // Columns 1 and 2 are never read, and a line with only three columns yields just the
            // timestamp.
            if (logItemParts.Length >= 4) { ReadingType = logItemParts[3]; }
            if (logItemParts.Length >= 5) { Reading = logItemParts[4]; }
            if (logItemParts.Length >= 6) { UnitType = logItemParts[5]; }
        }

        public override string ToString()
        {
            var sepChar = '\t';
            return $"{TimeStamp}{sepChar}{ReadingType}{sepChar}{Reading}{sepChar}{UnitType}";
        }
    }
}
