/*
 * Loads each event or data log file that LoggerFactory returns for one UPS, turns every line into
 * an item, and returns all items newest first.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lorlara.PowerAssist.UpsLogging.Reading
{
    public static class LogReader
    {
        public static List<EventLogItem> ReadEventLog(string upsModel, string upsUniqueIdentifier)
        {
            var files = LoggerFactory.GetEventLogFiles(upsModel, upsUniqueIdentifier);
            var retval = new List<EventLogItem>();

            // Files are read one after another, so an exception from any one of them, such as a
            // missing file under FileMode.Open, ends the whole read.
            files.ForEach(f =>
            {
                var lines = SafeReadAllLines(f);
                retval.AddRange(lines.Select(line => new EventLogItem(line)));
            });

            // Sorting after all files are merged interleaves their entries by time, and items
            // whose timestamp did not parse (MinValue) end up last.
            return retval.OrderByDescending(le => le.TimeStamp).ToList();
        }

        public static List<DataLogItem> ReadDataLog(string upsModel, string upsUniqueIdentifier)
        {
            var files = LoggerFactory.GetDataLogFiles(upsModel, upsUniqueIdentifier);
            var retval = new List<DataLogItem>();

            files.ForEach(f =>
            {
                var lines = SafeReadAllLines(f);
                retval.AddRange(lines.Select(line => new DataLogItem(line)));
            });

            return retval.OrderByDescending(le => le.TimeStamp).ToList();
        }

        /// <summary>
        /// FileShare.ReadWrite lets a file be read while another process still has it open for
        /// writing. Blank lines are kept and later become items with default values.
        /// </summary>
        private static List<string> SafeReadAllLines(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(stream))
            {
                var lines = new List<string>();
                while (!sr.EndOfStream)
                {
                    lines.Add(sr.ReadLine());
                }

                return lines;
            }
        }
    }
}
