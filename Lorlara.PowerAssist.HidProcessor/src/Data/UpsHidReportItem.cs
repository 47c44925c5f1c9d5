/*
 * Describes one feature report from the descriptor: its id, length and type as HidSharp reports
 * them, and the usages located within its buffer.
 */
using HidSharp.Reports;

namespace Lorlara.PowerAssist.HidProcessor.Data
{
    public class UpsHidReportItem
    {
        public UpsHidReportItem()
        {
            Usages = new List<UpsHidUsageItem>();
        }

        public int Id { get; set; }
        public int Length { get; set; }
        public ReportType Type { get; set; }
        public List<UpsHidUsageItem> Usages { get; set; }
    }
}
