/*
 * Lists shutdown triggers; BatteryTimeRemaining is pinned to 0 and the rest follow.
 */
namespace Lorlara.PowerAssist.Configuration.Data;

public enum ShutdownType
{
    BatteryTimeRemaining = 0,
    BatteryCapacity,
    AfterXMinutes,
    Immediately
}
