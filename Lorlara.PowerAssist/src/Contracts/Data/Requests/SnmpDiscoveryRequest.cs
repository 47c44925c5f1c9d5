/*
 * Describes an SNMP discovery over an IP range. Both addresses start empty, and the SNMP settings
 * start from SnmpUpsConfigItem.GetDefault, so none is null.
 */
using Lorlara.PowerAssist.Configuration.Data;

namespace Lorlara.PowerAssist.Contracts.Data.Requests;

public class SnmpDiscoveryRequest
{
    public string BeginIpAddress { get; set; } = string.Empty;
    public string EndIpAddress { get; set; } = string.Empty;
    public SnmpUpsConfigItem SnmpConfiguration { get; set; } = SnmpUpsConfigItem.GetDefault();
}
