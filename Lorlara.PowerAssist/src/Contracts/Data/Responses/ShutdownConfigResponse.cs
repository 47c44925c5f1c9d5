/*
 * Returns the shutdown configuration, which may be null, with a multiple-UPS flag.
 */
using Lorlara.PowerAssist.Configuration.Data;

namespace Lorlara.PowerAssist.Contracts.Data.Responses;

public class ShutdownConfigResponse
{
    public bool MultipleUpses { get; set; }
    public ShutdownConfigItem? ShutdownConfig { get; set; }
}
