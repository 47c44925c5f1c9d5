/*
 * Size and file-count limits for the diagnostic log. Unlike its sibling items, this class carries
 * no data contract attributes.
 */
namespace Lorlara.PowerAssist.Configuration.Data
{
    public class LogFileConfigItem
    {
        public LogFileConfigItem()
        {
            // 3000000 bytes is 3 MB in decimal units, or about 2.86 MiB.
            MaxFileSizeInBytes = 3000000;
            RollingInterval = RollingInterval.Infinite;
            RetainedFileCountLimit = 50;
            DiagnosticLogDelimiter = ",";
        }

        public long MaxFileSizeInBytes { get; set; }

        public RollingInterval RollingInterval { get; set; }

        public int RetainedFileCountLimit { get; set; }

        public string DiagnosticLogDelimiter { get; set; }
    }
}
