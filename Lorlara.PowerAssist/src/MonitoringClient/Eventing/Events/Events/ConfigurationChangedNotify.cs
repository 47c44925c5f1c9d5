namespace Ups.MonitoringClient.Eventing.Events.Events
{
    /// <summary>
    /// The configuration file changed.
    /// </summary>
    public class ConfigurationChangedNotify : PowerAssistBaseEvent
    {
    }
}
