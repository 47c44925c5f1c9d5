using System.Net.Http;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Data.Configuration;

namespace Lorlara.PowerAssist.Configuration.Helpers
{
    public static class ServerConnectionHelper
    {
        /// <summary>
        /// A null config or an unset ConnectionType both fall back to Ip, so callers never get a
        /// null type.
        /// </summary>
        public static ServerConnectionTypes GetServerConnectionType(ServerConnectionConfigItem? serverConnectionConfig)
        {
            if (serverConnectionConfig == null) return ServerConnectionTypes.Ip;
            return serverConnectionConfig.ConnectionType ?? ServerConnectionTypes.Ip;
        }
    }
}
