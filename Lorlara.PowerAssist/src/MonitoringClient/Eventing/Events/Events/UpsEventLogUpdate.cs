namespace Ups.MonitoringClient.Eventing.Events.Events
{
    /// <summary>
    /// An event was written to the event log.
    /// </summary>
    public class UpsEventLogUpdate : PowerAssistBaseEvent
    {
    }
}
