/*
 * Carries one hub connection event, pairing a connection id with whether that connection
 * connected, reconnected or disconnected. The message hub sends one of these over the default
 * MvvmLight messenger on connect and on disconnect.
 */
namespace Lorlara.PowerAssist.MonitoringService.MessageHub
{
    internal class UpsHubClientConnectionMessage
    {
        /// <param name="clientId"></param>
        /// <param name="connectionType"></param>
        public UpsHubClientConnectionMessage(string clientId, ConnectionTypes connectionType)
        {
            ClientId = clientId;
            ConnectionType = connectionType;
        }

        /// <summary>
        /// The hub fills this with the SignalR Context.ConnectionId.
        /// </summary>
        public string ClientId { get; set; }
        public ConnectionTypes ConnectionType { get; set; }

        /// <summary>
        /// Connection Types
        /// </summary>
        public enum ConnectionTypes
        {
            /// <summary>
            /// Connected
            /// </summary>
            Connected,
            /// <summary>
            /// Reconnected
            /// </summary>
            Reconnected,
            /// <summary>
            /// Disconnected
            /// </summary>
            Disconnected
        }
    }
}
