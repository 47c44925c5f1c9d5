/*
 * Messenger payload with an MQTT client ID and a connection state; the event server sends it as
 * Connected or Disconnected when a client connects or disconnects.
 */
namespace Lorlara.PowerAssist.MonitoringService.MessageHub;

class PowerAssistEventClientConnectionMessage
{
	public PowerAssistEventClientConnectionMessage(string clientId, ConnectionTypes connectionType)
	{
		ClientId = clientId;
		ConnectionType = connectionType;
	}

	public string ClientId { get; set; }
	public PowerAssistEventClientConnectionMessage.ConnectionTypes ConnectionType { get; set; }
	public enum ConnectionTypes
	{
		Connected,
		Reconnected,
		Disconnected
	}
}
