using System.Text.Json;
using MQTTnet;
using Ups.MonitoringClient.Eventing.Events.Events;

namespace Ups.MonitoringClient.Eventing.Events.Client
{
    public static class PowerAssistEventClient
    {
        /// <summary>
        /// An MQTT message whose topic is the event's type name and whose payload is the event as JSON.
        /// </summary>
        public static MqttApplicationMessage BuildApplicationMessage<T>(T message, string sender) where T : PowerAssistBaseEvent
        {
            message.Sender = sender;
            return new MqttApplicationMessageBuilder()
                .WithTopic(message.GetType().Name)
                .WithPayload(JsonSerializer.SerializeToUtf8Bytes(message, message.GetType()))
                .Build();
        }
    }
}
