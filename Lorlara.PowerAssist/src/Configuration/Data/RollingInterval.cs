/*
 * Lists the periods a log can roll over at, from never to every minute.
 */
namespace Lorlara.PowerAssist.Configuration.Data;

public enum RollingInterval
{
    Infinite,
    Year,
    Month,
    Day,
    Hour,
    Minute
}
