/*
 * Holds one reading's type, text value and unit, with its first and latest timestamps.
 */
namespace Lorlara.PowerAssist.Contracts.Data.Logs;

public class DataLogItem
{
    public DateTime InitialReadingTimestamp { get; set; }
    public DateTime LatestReadingTimestamp { get; set; }
    public string? ReadingType { get; set; }
    public string? Reading { get; set; }
    public string? UnitType { get; set; }
}
