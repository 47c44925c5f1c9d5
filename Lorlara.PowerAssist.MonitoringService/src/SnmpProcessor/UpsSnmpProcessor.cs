/*
 * Reads UPS data over SNMP by reflection. OidProperties lists every property of
 * UpsDeviceInformation and UpsStatus that has an OidAttribute. ReadUps asks for all of their OIDs
 * in one GetRequest and writes each property, converted, onto the device or its Status. Reading
 * the configured units, scanning an address range and testing one connection all go through
 * ReadUps and differ only in which settings they pass and what they keep.
 */
using System.Net;
using System.Reflection;
using Lorlara.PowerAssist.CommonLib.IpAddressUtilities;
using Lorlara.PowerAssist.CommonLib.Security;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.Contracts.Data.Attributes;
using Lorlara.PowerAssist.Contracts.Data.Requests;
using Lorlara.PowerAssist.Contracts.Data.Ups;

namespace Lorlara.PowerAssist.SnmpProcessor
{
    /// <summary>
    /// Reads, discovers and tests UPS units over SNMP v1/v2c. A V3 unit is treated as one that does
    /// not answer.
    /// </summary>
    public class UpsSnmpProcessor
    {
        /// <summary>
        /// Every property of a device and its status that names an OID, with its attribute.
        /// </summary>
        private static readonly List<(PropertyInfo Property, OidAttribute Attribute)> OidProperties = typeof(UpsDeviceInformation).GetProperties()
            .Concat(typeof(UpsStatus).GetProperties())
            .SelectMany(p => p.GetCustomAttributes<OidAttribute>().Select(a => (p, a)))
            .ToList();

        /// <summary>
        /// Each configured unit with a host name gets an entry in configured order, and a unit that
        /// does not answer still appears, flagged as not communicating. Only this path passes the
        /// community string through UpsRsa.Decrypt; discovery and testing pass it as given.
        /// </summary>
        public List<UpsDeviceInformation> GetUpsInformation(ServerConnectionConfigItem serverConnection)
        {
            var upses = serverConnection.SnmpConnection.SnmpUpses.Where(u => !string.IsNullOrEmpty(u.HostName)).ToList();
            return upses.Select((ups, idx) =>
            {
                // Numbering starts at 1 and counts only units that have a host name.
                var information = new UpsDeviceInformation { UpsDiscoveredOrderIdx = idx + 1 };
                if (!ReadUps(ups, UpsRsa.Decrypt(ups.V1V2Connection?.PublicCommunityString), serverConnection.SnmpConnection.SnmpTimeoutMilliseconds, information))
                    information.UpsNotCommunicating = true;
                // Set after ReadUps, so the host name is the identifier whether or not the unit
                // answered.
                information.UpsUniqueIdentifier = ups.HostName;
                return information;
            }).ToList();
        }

        public List<UpsSnmpDiscoveredItem> DiscoverSnmpUpsDevices(SnmpDiscoveryRequest request, int timeoutMilliseconds, string supportedManufacturers)
        {
            // The list is split on ';' with entries trimmed and empty ones dropped, so "A; B;"
            // gives A and B.
            var manufacturers = supportedManufacturers.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var found = new List<UpsSnmpDiscoveredItem>();
            // Addresses are queried one at a time, and a silent one waits out the timeout, so a
            // range of 254 silent addresses takes about 254 timeouts.
            foreach (var address in IpRangeFinder.GetIpRange(IPAddress.Parse(request.BeginIpAddress), IPAddress.Parse(request.EndIpAddress)))
            {
                var information = new UpsDeviceInformation();
                var ups = new SnmpUpsConfigItem { HostName = address, Port = request.SnmpConfiguration.Port, SnmpVersion = request.SnmpConfiguration.SnmpVersion };
                // A unit that answers is kept only when its Manufacturer matches a listed name,
                // ignoring case.
                if (ReadUps(ups, request.SnmpConfiguration.V1V2Connection?.PublicCommunityString, timeoutMilliseconds, information) && manufacturers.Contains(information.Manufacturer, StringComparer.OrdinalIgnoreCase))
                    found.Add(new UpsSnmpDiscoveredItem { Model = information.ModelNumber, SerialNumber = information.SerialNumber, IpAddress = address });
            }
            return found;
        }

        public bool TestSnmpConnection(SnmpUpsConfigItem item, int timeoutMilliseconds)
        {
            // Only whether the unit answered counts; the values read are thrown away.
            return ReadUps(item, item.V1V2Connection?.PublicCommunityString, timeoutMilliseconds, new UpsDeviceInformation());
        }

        /// <summary>
        /// Fills every [Oid] property of the device and its status from one GetRequest. Returns false
        /// when the UPS does not answer.
        /// </summary>
        private static bool ReadUps(SnmpUpsConfigItem ups, string community, int timeoutMilliseconds, UpsDeviceInformation information)
        {
            // A V3 unit gets false before any packet is sent.
            if (ups.SnmpVersion == SnmpUpsConfigItem.SnmpVersionTypes.V3) return false;

            // Distinct asks once for an OID that several properties share.
            var values = SnmpGetRequest.Get(ups.HostName, ups.Port, community, OidProperties.SelectMany(t => t.Attribute.OidList).Distinct(), timeoutMilliseconds);
            if (values == null) return false;

            foreach (var (property, attribute) in OidProperties)
            {
                // Properties declared on UpsStatus are written to information.Status, which must
                // already exist.
                object target = property.DeclaringType == typeof(UpsStatus) ? information.Status : information;
                // Response keys have no leading dot, hence the trim; the first OID in the list
                // that got a value wins, and later ones serve as fallbacks.
                var raw = attribute.OidList.Select(o => values.GetValueOrDefault(o.TrimStart('.'))).FirstOrDefault(v => v != null);
                // With no value for any of its OIDs, a property keeps whatever it held before.
                if (raw == null) continue;
                // The converter kind decides the value type: the battery voltage multiplier works
                // on a double, output source and minutes-to-seconds give ints, and every other
                // converter gives a bool.
                object value = attribute.ConverterType switch
                {
                    OidAttribute.ConverterTypes.None => raw,
                    OidAttribute.ConverterTypes.BatteryVoltageMultiplier => attribute.GetConverter<double>().Convert(Convert.ToDouble(raw)),
                    OidAttribute.ConverterTypes.OutputSource or OidAttribute.ConverterTypes.MinutesToSeconds => attribute.GetConverter<int>().Convert(raw),
                    _ => attribute.GetConverter<bool>().Convert(raw)
                };
                // A nullable property is set through its underlying type, and an enum is built
                // from the converted number.
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                property.SetValue(target, type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type));
                // Whenever OutputSource is written, IsAcPresent follows it: any source other than
                // Battery counts as AC present.
                if (property.Name == nameof(UpsStatus.OutputSource))
                    information.Status.IsAcPresent = information.Status.OutputSource != UpsStatus.OutputSourceTypes.Battery;
            }
            return true;
        }
    }
}
