namespace Ups.MonitoringClient.Eventing.Events.Events
{
    /// <summary>
    /// An event the service publishes on its MQTT event server; the topic is the event's type name.
    /// </summary>
    public abstract class PowerAssistBaseEvent
    {
        public string Sender { get; set; }
    }
}
