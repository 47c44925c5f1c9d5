/*
 * Lists shutdown notification sources: monitoring, scheduled or missing heartbeat.
 */
namespace Lorlara.PowerAssist.Contracts.Data.Ups;

public enum UpsShutdownNotificationType
{
    Monitoring,
    Scheduled,
    NoHeartbeat
}
