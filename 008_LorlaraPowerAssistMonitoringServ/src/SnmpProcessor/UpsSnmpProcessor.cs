using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.Contracts.Data.Requests;
using Lorlara.PowerAssist.Contracts.Data.Ups;

namespace Lorlara.PowerAssist.SnmpProcessor
{
    /// <summary>
    /// Reads, discovers and tests UPS units over SNMP.
    /// </summary>
    public class UpsSnmpProcessor
    {
        public List<UpsDeviceInformation> GetUpsInformation(ServerConnectionConfigItem serverConnection) => throw new NotImplementedException();

        public List<UpsSnmpDiscoveredItem> DiscoverSnmpUpsDevices(SnmpDiscoveryRequest request, int timeoutMilliseconds, string supportedManufacturers) => throw new NotImplementedException();

        public bool TestSnmpConnection(SnmpUpsConfigItem item, int timeoutMilliseconds) => throw new NotImplementedException();
    }
}
