/*
 * Holds one event log entry and can rebuild it from a comma-separated line, using field 0 as the
 * timestamp, field 3 as severity and field 4 as message. ToString writes those three values
 * tab-separated.
 */
namespace Lorlara.PowerAssist.Contracts.Data.Logs;

public class EventLogItem
{
    //08/12/2023 16:02:48.555,0,0,CRITICAL,Shutting down 'Our Dev UPS'. Reason: Battery status: Battery Needs Replacing
    public EventLogItem()
    {
    }

    public EventLogItem(string line)
    {
        // A blank line leaves TimeStamp at its default and Severity and Message null.
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        // Fields 1 and 2 are ignored, and a message containing commas keeps only its text up to
        // the first comma.
        var lineParts = line.Split(',');
        // A timestamp that fails to parse leaves TimeStamp at DateTime's default.
        if (DateTime.TryParse(lineParts[0], out var timeStamp))
        {
            TimeStamp = timeStamp;
        }

        if (lineParts.Length >= 4)
        {
            Severity = lineParts[3];
        }

        if (lineParts.Length >= 5)
        {
            Message = lineParts[4];
        }
    }

    public DateTime TimeStamp { get; set; }
    public string? Severity { get; set; }
    public string? Message { get; set; }

    public override string ToString()
    {
        return $"{TimeStamp}\t{Severity}\t{Message}";
    }
}
