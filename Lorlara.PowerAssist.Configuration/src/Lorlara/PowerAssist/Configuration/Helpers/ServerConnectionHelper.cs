/*
 * Maps an optional server connection config item to its connection type, giving callers a type to
 * branch on even when no config exists.
 */
using System.Net.Http;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Data.Configuration;

namespace Lorlara.PowerAssist.Configuration.Helpers
{
    public static class ServerConnectionHelper
    {
        /// <summary>
        /// A null config falls back to FromUnknown.
        /// </summary>
        public static ServerConnectionTypes GetServerConnectionType(ServerConnectionConfigItem? serverConnectionConfig)
        {
            if (serverConnectionConfig == null) return ServerConnectionTypes.FromUnknown;
            // The stored type is returned unchanged, with no check or mapping.
            return serverConnectionConfig.ConnectionType;
        }
    }
}
