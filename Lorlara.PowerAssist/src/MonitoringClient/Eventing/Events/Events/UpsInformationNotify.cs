namespace Ups.MonitoringClient.Eventing.Events.Events
{
    /// <summary>
    /// The monitored UPS information changed.
    /// </summary>
    public class UpsInformationNotify : PowerAssistBaseEvent
    {
    }
}
