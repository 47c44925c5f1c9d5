/*
 * Exposes the UPS monitoring service over HTTP: live device status, shutdown and connection
 * settings, reading and event logs, device discovery, and connection, email and file tests. Live
 * device details come from the injected UpsDataCollection and are merged with names and timestamps
 * stored in PowerAssistDbContext. Settings are read from the injected ConfigClient, and the two
 * shutdown POST endpoints replace its Shutdown section and then call Save. The discovery endpoints
 * instead open their own ConfigurationClient, overwrite the connection host list and save it. The
 * log, CSV and trend endpoints all share the RetrieveReadings and RetrieveEvents query helpers.
 */
using FluentValidation;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.AspNetCore.Mvc;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Ardalis.SmartEnum;
using Microsoft.EntityFrameworkCore;
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Configuration.Localization;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.Contracts.Data.Enums;
using Lorlara.PowerAssist.Contracts.Data.Logs;
using Lorlara.PowerAssist.Contracts.Data.QrCode;
using Lorlara.PowerAssist.Contracts.Data.Requests;
using Lorlara.PowerAssist.Contracts.Data.Responses;
using Lorlara.PowerAssist.Contracts.Data.Ups;
using Lorlara.PowerAssist.CommonLib.Security;
using Lorlara.PowerAssist.Data.Configuration;
using Lorlara.PowerAssist.DataManagement.Database;
using Lorlara.PowerAssist.DataManagement.Database.Entities;
using Lorlara.PowerAssist.DataManagement.Database.Enums;
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.EmailService.Data;
using Lorlara.PowerAssist.MonitoringService.ClientNotification;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Lorlara.PowerAssist.MonitoringService.Validation;
using Lorlara.PowerAssist.SnmpProcessor;
using Lorlara.PowerAssist.UpsLogging.Reading;
using Lorlara.PowerAssist.MonitoringService.Controllers;
using Lorlara.PowerAssist.MonitoringService.Monitoring;

using Serilog;
using System.Runtime.InteropServices;
using System.Threading;
using Ups.MonitoringClient.Monitoring;
using Ups.Ssdp;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using Event = Lorlara.PowerAssist.DataManagement.Database.Entities.Event;
using DataLogItem = Lorlara.PowerAssist.Contracts.Data.Logs.DataLogItem;
using EventLogItem = Lorlara.PowerAssist.Contracts.Data.Logs.EventLogItem;

namespace Lorlara.PowerAssist.MonitoringService.Controllers
{
    /// <summary>
    /// ApiController makes ASP.NET Core bind complex parameters from the body and reject invalid
    /// model state, and the [controller] token routes every action under api/PowerAssist.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class PowerAssistController : ControllerBase
    {
        /// <summary>
        /// Applied in both shutdown POST endpoints before anything is written to the configuration.
        /// </summary>
        private IValidator<ShutdownConfigItem> ShutdownConfigValidator { get; }

        /// <summary>
        /// Database context used for UPS names and rename, reading logs and event logs.
        /// </summary>
        private PowerAssistDbContext DbContext { get; }

        /// <summary>
        /// Holds the live monitoring contexts, one CurrentDeviceInformation per context, which back
        /// the root endpoint and the USB branch of ShutdownConfig.
        /// </summary>
        private UpsDataCollection UpsData { get; }

        /// <summary>
        /// Configuration shared by the read endpoints; the shutdown POST endpoints mutate its
        /// Shutdown section in place and persist it with Save.
        /// </summary>
        private ConfigurationClient ConfigClient { get; }

        public PowerAssistController(UpsDataCollection upsData,
            ConfigurationClient configClient,
            PowerAssistDbContext dbContext,
            IValidator<ShutdownConfigItem> shutdownConfigValidator)
        {
            ShutdownConfigValidator = shutdownConfigValidator;

            DbContext = dbContext;
            UpsData = upsData;
            ConfigClient = configClient;
        }

        [HttpGet]
        [Route("")]
        public ActionResult<List<UpsDeviceInformation>> PowerAssist()
        {
            // Takes a snapshot of the current device information from each monitoring context, in
            // context order.
            var upsDeviceInformations = UpsData.UpsMonitoringContexts.Select(c => c.CurrentDeviceInformation).ToList();
            var uniqueIdentifiers = upsDeviceInformations.Select(d => d.UpsUniqueIdentifier).ToList();
            // The Contains filter runs in the database, and ToLookup tolerates identifiers that
            // have no database row as well as duplicate rows.
            var upsList = DbContext.Ups.Where(u => uniqueIdentifiers.Contains(u.UniqueIdentifier))
                .ToLookup(u => u.UniqueIdentifier, ups => Tuple.Create(ups.Name, ups.LastConnectedTimestamp));

            upsDeviceInformations.ForEach(d =>
            {
                // A lookup indexer returns an empty sequence for an unknown key, so a UPS without
                // a stored row gets a null name and timestamp instead of throwing; with duplicate
                // rows the first one wins.
                var ups = upsList[d.UpsUniqueIdentifier].FirstOrDefault();
                d.LastConnectedTimeStamp = ups?.Item2;
                d.Name = ups?.Item1;
            });

            return upsDeviceInformations;
        }

        [HttpGet]
        [Route("InMaintenanceMode")]
        public ActionResult<bool> InMaintenanceMode()
        {
            return ConfigClient.Configuration.Shutdown.MaintenanceModeActive;
        }

        [HttpGet]
        [Route("ShutdownConfig")]
        public ActionResult<ShutdownConfigResponse> ShutdownConfig()
        {
            // Decides whether the UI should offer multi-UPS shutdown options, using a different
            // source for each connection type.
            bool multipleUpses;

            switch (ConfigClient.Configuration.ServerConnection.ConnectionType)
            {
                case ServerConnectionTypes.FromSnmp:
                    // Only entries with a non-blank host name count; for example, three SNMP
                    // entries where one has an empty host give 2, so the result is true.
                    multipleUpses = ConfigClient.Configuration.ServerConnection.SnmpConnection.SnmpUpses.Count(u => !string.IsNullOrWhiteSpace(u.HostName)) > 1;
                    break;
                case ServerConnectionTypes.FromWireless:
                    // Same rule as SNMP, applied to the wireless host name strings.
                    multipleUpses = ConfigClient.Configuration.ServerConnection.WirelessConnection.HostNames.Count(u => !string.IsNullOrWhiteSpace(u)) > 1;
                    break;
                case ServerConnectionTypes.FromServer:
                    // Asks the configured remote server; any failure or unsuccessful reply is
                    // treated as a single UPS.
                    multipleUpses = DoesRemoteServerHaveMultipleUpses();
                    break;
                case ServerConnectionTypes.FromUsb:
                    // Counts the live monitoring contexts, so more than one connected USB device
                    // means multiple UPSes.
                    multipleUpses = UpsData.UpsMonitoringContexts.Select(c => c.CurrentDeviceInformation).Count() > 1;
                    break;
                default:
                    // Any other connection type is treated as having a single UPS.
                    multipleUpses = false;
                    break;
            }

            return new ShutdownConfigResponse
            {
                MultipleUpses = multipleUpses,
                ShutdownConfig = ConfigClient.Configuration.Shutdown
            };
        }

        [HttpGet]
        [Route("QrCode")]
        public ActionResult<QrCodeData> QrCode()
        {
            // Collects the IPv4 addresses of every interface except loopback and tunnel ones, so
            // the returned data only lists addresses another device could try to reach; the
            // null-conditional filter skips null address entries.
            var ipAddresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                              nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .ToList()
                .SelectMany(nic => nic.GetIPProperties()?.UnicastAddresses?.ToList())
                .Where(ip => ip?.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(ip => ip.Address.ToString())
                .ToList();
            return new QrCodeData
            {
                EventingEpaPort = ConfigClient.Configuration.ServerConnection.MonitoringServiceEventingEpaPort,
                RestEpaPort = ConfigClient.Configuration.ServerConnection.MonitoringServiceRestEpaPort,
                IpAddresses = ipAddresses
            };
        }

        /// <summary>
        /// Opens a MonitoringServerClient with the configured remote host, port and network
        /// timeout, and returns the remote server's own MultipleUpses flag. It returns false when
        /// the reply did not succeed, carries no data, or any exception occurs.
        /// </summary>
        private bool DoesRemoteServerHaveMultipleUpses()
        {
            try
            {
                using (var remoteUpsClient = new MonitoringServerClient(ConfigClient.Configuration.ServerConnection.ClientConnection.RemoteServerHostName, ConfigClient.Configuration.ServerConnection.ClientConnection.RemoteServerPort, ConfigClient.Configuration.ServerConnection.NetworkTimeoutSeconds))
                {
                    // Result blocks the request thread until the remote call finishes or times
                    // out; a failure surfaces as an exception that the catch below turns into
                    // false.
                    var response = remoteUpsClient.ShutdownConfigAsync().Result;
                    if (response.Succeeded && response.Data != null) return response.Data.MultipleUpses;

                    return false;
                }
            }
            catch (Exception ex)
            {
                // The ServerConnection object is interpolated into the message, so what gets
                // logged depends on its ToString.
                Log.ForContext<PowerAssistController>().Error(ex, $"Error retrieving remote shutdown config response from {ConfigClient.Configuration.ServerConnection}");
                return false;
            }
        }

        /// <summary>
        /// Replaces the whole Shutdown section with the posted item; nothing from the previous
        /// section is kept.
        /// </summary>
        [HttpPost]
        [Route("ShutdownConfig")]
        public ActionResult ShutdownConfig([FromBody] ShutdownConfigItem shutdownConfig)
        {
            // Throws before the configuration is touched, so an invalid item never reaches memory
            // or storage.
            ShutdownConfigValidator.ValidateAndThrow(shutdownConfig);

            ConfigClient.Configuration.Shutdown = shutdownConfig;
            // Persists the assignment made just above; without this call the change would only
            // last in memory.
            ConfigClient.Save();
            return Ok();
        }

        [HttpPost]
        [Route("MobileShutdownConfig")]
        public ActionResult MobileShutdownConfig([FromBody] UpdateMobileShutdownConfigRequest mobileShutdownConfig)
        {
            // Only five fields come from the mobile request; scripted shutdown settings and
            // maintenance mode are copied from the current configuration, so this endpoint cannot
            // change them.
            var shutdownConfig = new ShutdownConfigItem()
            {
                AfterXMinutes = mobileShutdownConfig.AfterXMinutes,
                BatteryCapacityPercent = mobileShutdownConfig.BatteryCapacityPercent,
                BatteryTimeRemainingMinutes = mobileShutdownConfig.BatteryTimeRemainingMinutes,
                EnableScriptedShutdown = ConfigClient.Configuration.Shutdown.EnableScriptedShutdown,
                MaintenanceModeActive = ConfigClient.Configuration.Shutdown.MaintenanceModeActive,
                ScriptedShutdownFilePath = ConfigClient.Configuration.Shutdown.ScriptedShutdownFilePath,
                ShutdownIfAllUpsLosesPower = mobileShutdownConfig.ShutdownIfAllUpsLosesPower,
                ShutdownType = mobileShutdownConfig.ShutdownType
            };
            // The merged item is validated as a whole, including the preserved fields, before it
            // replaces the current section.
            ShutdownConfigValidator.ValidateAndThrow(shutdownConfig);

            ConfigClient.Configuration.Shutdown = shutdownConfig;
            ConfigClient.Save();
            return Ok();
        }

        [HttpGet]
        [Route("ServerConnectionConfigYaml")]
        public ActionResult<string> ConnectionConfigYaml()
        {
            // Serializes the server connection section to YAML with camelCase keys and indented
            // list items, and returns it as a plain string.
            var serializer = new SerializerBuilder()
                .WithIndentedSequences()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .Build();
            return serializer.Serialize(ConfigClient.Configuration.ServerConnection);
        }

        [HttpGet]
        [Route("ShutdownConfigYaml")]
        public ActionResult<string> ShutdownConfigYaml()
        {
            // Same serializer settings as above, applied to the shutdown section.
            var serializer = new SerializerBuilder()
                .WithIndentedSequences()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .Build();
            return serializer.Serialize(ConfigClient.Configuration.Shutdown);
        }

        [HttpGet]
        [Route("DataLog")]
        public ActionResult<List<DataLogItem>> DataLogJson(string upsUniqueIdentifier, DateTime? beginDate, DateTime? endDate)
        {
            // No reading type or phase filter is passed, so values come back unsplit; the helper
            // sorts oldest first and this reverses it to newest first.
            var records = RetrieveReadings(upsUniqueIdentifier, null, null, beginDate, endDate, DbContext);
            return records.OrderByDescending(i => i.InitialReadingTimestamp).ToList();
        }

        [HttpGet]
        [Route("Ups")]
        public ActionResult<List<UpsItem>> Ups(string upsUniqueIdentifier)
        {
            // A null or empty identifier returns every stored UPS. A blank stored name is replaced
            // with this machine's name.
            return DbContext.Ups
                .Where(u => string.IsNullOrEmpty(upsUniqueIdentifier) || u.UniqueIdentifier == upsUniqueIdentifier)
                .Select(u => new UpsItem
                {
                    Id = u.Id,
                    UniqueIdentifier = u.UniqueIdentifier,
                    Version = u.Version,
                    Manufacturer = u.Manufacturer,
                    Model = u.Model,
                    Name = string.IsNullOrWhiteSpace(u.Name) ? Environment.MachineName : u.Name
                })
                .ToList();
        }

        [HttpGet]
        [Route("DataLogCsv")]
        public ActionResult<string> DataLogCsv(string upsUniqueIdentifier, DateTime? beginDate, DateTime? endDate)
        {
            // Uses the same query as DataLog but keeps the helper's oldest-first order.
            var records = RetrieveReadings(upsUniqueIdentifier, null, null, beginDate, endDate, DbContext);

            using var stringWriter = new StringWriter();
            // The false argument means leaveOpen is off, so disposing the CSV writer also disposes
            // the StringWriter; CsvHelper writes a header row from the item's properties by
            // default.
            using var csvWriter = new CsvWriter(stringWriter, CultureInfo.InvariantCulture, false);

            csvWriter.WriteRecords(records);
            // Flush pushes buffered rows into the StringWriter; reading it before this could
            // return incomplete CSV.
            csvWriter.Flush();
            return stringWriter.ToString();

        }

        [HttpGet]
        [Route("EventLog")]
        public ActionResult<List<EventLogItem>> EventLogJson(string upsUniqueIdentifier, DateTime? beginDate, DateTime? endDate)
        {
            // Events come back newest first, already ordered by the helper.
            return RetrieveEvents(upsUniqueIdentifier, beginDate, endDate, DbContext);
        }

        [HttpGet]
        [Route("EventLogCsv")]
        public ActionResult<string> EventLogCsv(string upsUniqueIdentifier, DateTime? beginDate, DateTime? endDate)
        {
            // Same CSV pattern as DataLogCsv, with rows from the event log item properties.
            var records = RetrieveEvents(upsUniqueIdentifier, beginDate, endDate, DbContext);

            using var stringWriter = new StringWriter();
            using var csvWriter = new CsvWriter(stringWriter, CultureInfo.InvariantCulture, false);

            csvWriter.WriteRecords(records);
            csvWriter.Flush();
            return stringWriter.ToString();

        }

        [HttpGet]
        [Route("Trend")]
        public ActionResult<List<DataLogItem>> RetrieveTrend(string upsUniqueIdentifier, int readingTypeId, int? phaseIndex, DateTime? beginDate, DateTime? endDate)
        {
            // Passing the reading type and phase lets ParseReading pick one phase out of
            // multi-phase voltage values; results are ordered oldest first.
            return RetrieveReadings(upsUniqueIdentifier, readingTypeId, phaseIndex, beginDate, endDate, DbContext);
        }

        [HttpGet]
        [Route("PingServer")]
        public ActionResult<bool> PingServer()
        {
            // Uses a fixed 5-second timeout instead of the configured network timeout. There is no
            // catch here, so connection errors propagate to the caller.
            using (var upsClient = new MonitoringServerClient(ConfigClient.Configuration.ServerConnection.ClientConnection.RemoteServerHostName, ConfigClient.Configuration.ServerConnection.ClientConnection.RemoteServerPort, 5))
            {
                var response = upsClient.Ping().Result;
                // True only when the call succeeded and the remote server answered true.
                return response.Data && response.Succeeded;
            }
        }

        [HttpGet]
        [Route("Ping")]
        public ActionResult<bool> Ping()
        {
            // Answers true as long as this service can handle requests at all.
            return true;
        }

        [HttpPost]
        [Route("DiscoverSnmpUpses")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public ActionResult<List<UpsSnmpDiscoveredItem>> DiscoverSnmpUpses([FromBody] SnmpDiscoveryRequest discoveryRequest)
        {
            try
            {
                // Works on its own configuration client instead of the injected one; it is
                // disposed when the method exits.
                using var configClient = new ConfigurationClient(true);
                var deviceList = new UpsSnmpProcessor().DiscoverSnmpUpsDevices(discoveryRequest, configClient.Configuration.ServerConnection.SnmpConnection.SnmpAutoDiscoverTimeoutMilliseconds, configClient.Configuration.ServerConnection.SnmpConnection.SupportedUpsManufacturerString);
                // When nothing is found, the client is notified (blocking on Wait), an empty list
                // is returned, and the stored SNMP configuration stays as it was.
                if (!deviceList.Any())
                {
                    // ReSharper disable once MethodHasAsyncOverload
                    ClientNotificationHelper.NotifyClientAsync(MessageNotificationType.NoSnmpUpsDiscovered, null, null, configClient.Configuration).Wait();
                    return new List<UpsSnmpDiscoveredItem>();
                }

                // With more than two devices the list is returned without saving; for example,
                // three found devices leave the configuration untouched, while one or two are
                // saved below.
                if (deviceList.Count > 2)
                {
                    return deviceList;
                }

                // Discards any previously configured SNMP UPS entries, so after saving only the
                // devices just discovered remain.
                configClient.Configuration.ServerConnection.SnmpConnection.SnmpUpses = new List<SnmpUpsConfigItem>();

                deviceList.ForEach(d =>
                {
                    // Every discovered address gets the same port, version and credentials from
                    // the request. Both the V1/V2 and V3 blocks are filled whatever the version,
                    // and each secret and the user name are passed through UpsRsa.Encrypt before
                    // storing.
                    configClient.Configuration.ServerConnection.SnmpConnection.SnmpUpses.Add(new SnmpUpsConfigItem
                    {
                        HostName = d.IpAddress,
                        V1V2Connection = new SnmpV1V2ConnectionConfigItem
                        {
                            PublicCommunityString = UpsRsa.Encrypt(discoveryRequest.SnmpConfiguration.V1V2Connection.PublicCommunityString)
                        },
                        Port = discoveryRequest.SnmpConfiguration.Port,
                        SnmpVersion = discoveryRequest.SnmpConfiguration.SnmpVersion,
                        V3Connection = new SnmpV3ConnectionConfigItem
                        {
                            AuthenticationSecret = UpsRsa.Encrypt(discoveryRequest.SnmpConfiguration.V3Connection.AuthenticationSecret),
                            AuthenticationType = discoveryRequest.SnmpConfiguration.V3Connection.AuthenticationType,
                            PrivacySecret = UpsRsa.Encrypt(discoveryRequest.SnmpConfiguration.V3Connection.PrivacySecret),
                            PrivacyType = discoveryRequest.SnmpConfiguration.V3Connection.PrivacyType,
                            UserName = UpsRsa.Encrypt(discoveryRequest.SnmpConfiguration.V3Connection.UserName)
                        }
                    });
                });
                // A single save after the loop, so the stored list holds either all the new
                // entries or none of them.
                configClient.Save();

                return deviceList;
            }
            catch (Exception ex)
            {
                // Logs the error, then rethrows it so the caller still receives the failure.
                Log.ForContext<PowerAssistController>().Error(ex, "Error during UPS SNMP discovery");
                throw;
            }
        }

        [HttpGet]
        [Route("DiscoverWirelessUpses")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<ActionResult<List<string>>> DiscoverWirelessUpses()
        {
            try
            {
                // Runs three SSDP searches and merges the results, so a device missed in one
                // search can still show up in another.
                List<string> discoveredDevices = new();
                var attempt = 0;
                while (attempt < 3)
                {
                    discoveredDevices.AddRange(await SsdpDiscoveryHelper.SearchForDevices());
                    // Pauses 500 ms after each search, including the last, which blocks the thread
                    // rather than awaiting.
                    Thread.Sleep(500);

                    attempt++;
                }

                // Removes duplicates collected across the three searches and sorts them, so the
                // same set always yields the same order.
                discoveredDevices = discoveredDevices.Distinct().OrderBy(s => s).ToList();

                // Above two devices, macOS keeps the first two sorted names and goes on to save
                // them; for example, hosts A, B and C become A and B. Other platforms return all
                // of them unsaved.
                if (discoveredDevices.Count > 2)
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        discoveredDevices = discoveredDevices.Take(2).ToList();
                    }
                    else
                    {
                        return discoveredDevices;
                    }
                }

                // Reached with zero, one or two hosts; with zero, the stored host list is replaced
                // by an empty one.
                using var configClient = new ConfigurationClient(true);
                configClient.Configuration.ServerConnection.WirelessConnection.HostNames = discoveredDevices;
                configClient.Save();

                return discoveredDevices;
            }
            catch (Exception ex)
            {
                Log.ForContext<PowerAssistController>().Error(ex, "Error during UPS SNMP discovery");
                throw;
            }
        }

        [HttpGet]
        [Route("SendTestEmail")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public ActionResult<bool> SendTestEmail()
        {
            try
            {
                // Reads the email settings through its own configuration client rather than the
                // injected one.
                using var configClient = new ConfigurationClient(true);

                var emailSettings = configClient.Configuration.Email;

                var recipients = new List<EmailAddress>();
                // Each recipient address also serves as its display name.
                recipients.AddRange(emailSettings.EmailRecipients.Select(x => new EmailAddress { Address = x, Name = x }));
                var from = new List<EmailAddress>()
                {
                    new()
                    {
                        Address = emailSettings.SenderEmail,
                        Name = emailSettings.SenderName
                    }
                };
                var message = new EmailMessage
                {
                    ToAddresses = recipients,
                    FromAddresses = from,
                    Subject = LocalizerHelper.GetLocalizedString("ViewModelResources.NotificationSettings.TestEmail.TestSubject"),
                    Content = LocalizerHelper.GetLocalizedString("ViewModelResources.NotificationSettings.TestEmail.TestMessage")
                };
                var service = new UpsEmailService();

                Log.ForContext<PowerAssistController>().Information($"Sending SMTP Message to {emailSettings.ServerConfiguration.SmtpServer}:{emailSettings.ServerConfiguration.Port}");
                // Any send failure is caught below, logged, and reported as false rather than as
                // an HTTP error.
                service.Send(message, emailSettings.ServerConfiguration);

                return true;
            }
            catch (Exception ex)
            {
                Log.ForContext<PowerAssistController>().Error(ex, "Error during Send Test Email");
                return false;
            }
        }

        [HttpGet]
        [Route("ValidateFile")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public ActionResult<FileAccessValidationTypes> ValidateFile(string filePathToValidate)
        {
            // Checks run in order: missing path, then missing file, then whether the file opens,
            // so each failure maps to exactly one status.
            if (string.IsNullOrEmpty(filePathToValidate))
                return FileAccessValidationTypes.FileRequired;

            if (!System.IO.File.Exists(filePathToValidate)) return FileAccessValidationTypes.FileNotFound;

            try
            {
                // FileShare.ReadWrite lets the check succeed even while another process has the
                // file open for writing; any exception while opening maps to FileCannotBeRead.
                using var stream = new FileStream(filePathToValidate, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return stream.CanRead ? FileAccessValidationTypes.FileOk : FileAccessValidationTypes.FileCannotBeRead;
            }
            catch
            {
                return FileAccessValidationTypes.FileCannotBeRead;
            }
        }

        [HttpGet]
        [Route("ReadingTypes")]
        public ActionResult<List<UpsReadingType>> UpsReadingTypes()
        {
            // Builds the list from every ReadingTypes entry. Percent types get a literal % label
            // instead of a localized one, and only numeric and percent types are marked trendable.
            return ReadingTypes.List.Select(rt => new UpsReadingType
            {
                Name = LocalizerHelper.GetLocalizedString(rt.LocalizedKey),
                UnitOfMeasureLabel = rt.DataType == DataTypes.Percent ? "%" : LocalizerHelper.GetLocalizedString(rt.UnitOfMeasureLabelKey),
                Id = rt.Value,
                IsTrendable = rt.DataType == DataTypes.Numeric || rt.DataType == DataTypes.Percent
            }).ToList();
        }

        [HttpPost]
        [Route("TestSnmpConnection")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public ActionResult<bool> TestSnmpConnection([FromBody] SnmpUpsConfigItem configItem)
        {
            var snmp = new UpsSnmpProcessor();
            // Tests the posted item with the configured SNMP timeout; the item is not saved.
            return snmp.TestSnmpConnection(configItem, ConfigClient.Configuration.ServerConnection.SnmpConnection.SnmpTimeoutMilliseconds);
        }

        [HttpPost]
        [Route("UpsName")]
        public ActionResult UpsName([FromBody] UpdateUpsNameRequest request)
        {
            // A missing name is rejected with a localized validation error before the database is
            // queried.
            if (string.IsNullOrEmpty(request.Name))
            {
                var localizedString = LocalizerHelper.GetLocalizedString("Service.Ups name is a required field");
                throw new PropertyValidationException(localizedString, "Name", request.Name, localizedString);
            }

            // Looks up the UPS by its unique identifier; only the first match is renamed.
            var dbUps = DbContext.Ups.FirstOrDefault(u => u.UniqueIdentifier == request.UpsUniqueIdentifier);
            if (dbUps != null)
            {
                dbUps.Name = request.Name;
                DbContext.SaveChanges();
                return Ok();
            }

            // The localized message takes the identifier as its numbered parameter {0}.
            var errorString = LocalizerHelper.GetLocalizedStringNumberedParms("Service.Ups with Serial Number {0} not found", request.UpsUniqueIdentifier);
            throw new PropertyValidationException(errorString, "UpsUniqueIdentifier", request.UpsUniqueIdentifier, errorString);
        }

        [HttpPost]
        [Route("TestWirelessConnection")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<ActionResult<bool>> TestWirelessConnection([FromBody] TestWirelessConnectionRequest request)
        {
            try
            {
                // The pooled client is disposed at the end of the method; any exception, including
                // an unreachable host, is reported as false.
                using var wirelessClient = WirelessServerClientPool.GetClient(request.HostName);
                var response = await wirelessClient.UpsDeviceInformationAsync();
                return response.Succeeded;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Returns events for one UPS matched exactly by identifier, newest first. Both date bounds
        /// are inclusive, and a null bound is skipped. The query runs without change tracking but
        /// with identity resolution, and Severity is the name of the EventTypes value whose id is
        /// stored on the event.
        /// </summary>
        private static List<EventLogItem> RetrieveEvents(string upsUniqueIdentifier, DateTime? beginDate, DateTime? endDate, PowerAssistDbContext dbContext)
        {
            var linqQuery = dbContext.Event.AsNoTrackingWithIdentityResolution()
                .Include(e => e.Ups)
                .Where(e => e.Ups.UniqueIdentifier == upsUniqueIdentifier)
                .Where(e => beginDate == null || e.Timestamp >= beginDate.Value)
                .Where(e => endDate == null || e.Timestamp <= endDate.Value)
                .OrderByDescending(e => e.Timestamp);

            return linqQuery
                .Select(e => new EventLogItem
                {
                    Message = e.Note,
                    Severity = SmartEnum<EventTypes>.FromValue(e.EventTypeId).Name,
                    TimeStamp = e.Timestamp
                }).ToList();
        }

        /// <summary>
        /// Returns readings for one UPS, optionally limited to a single reading type. A reading
        /// covers the span from its initial to its latest timestamp and is included when that span
        /// overlaps the requested range. For example, a reading from 09:00 to 11:00 matches a range
        /// of 10:00 to 12:00. Results are ordered by initial timestamp, oldest first.
        /// </summary>
        private static List<DataLogItem> RetrieveReadings(string upsUniqueIdentifier, int? readingTypeId, int? phaseIndex, DateTime? beginDate, DateTime? endDate, PowerAssistDbContext dbContext)
        {
            var linqQuery = dbContext.Reading.AsNoTrackingWithIdentityResolution()
                .Include(r => r.Ups)
                .Where(r => r.Ups.UniqueIdentifier == upsUniqueIdentifier && (!readingTypeId.HasValue || r.ReadingTypeId == readingTypeId.Value));

            // A missing bound adds no filter, so both null returns the full history.
            if (beginDate.HasValue)
                linqQuery = linqQuery.Where(r => r.LatestReadingTimestamp >= beginDate.Value);
            if (endDate.HasValue)
                linqQuery = linqQuery.Where(r => r.InitialReadingTimestamp <= endDate.Value);

            linqQuery = linqQuery.OrderBy(rec => rec.InitialReadingTimestamp);

            // ParseReading and the localization call cannot become SQL; EF Core evaluates them on
            // the client inside this final projection after the rows are fetched.
            return linqQuery.Select(r => new DataLogItem
            {
                ReadingType = r.ReadingType.Name,
                Reading = ParseReading(r.Value, readingTypeId, phaseIndex),
                LatestReadingTimestamp = r.LatestReadingTimestamp,
                InitialReadingTimestamp = r.InitialReadingTimestamp,
                UnitType = LocalizerHelper.GetLocalizedString(SmartEnum<ReadingTypes>.FromValue(r.ReadingType.Id).UnitOfMeasureLabelKey),
            }).ToList();
        }

        /// <summary>
        /// Returns the value unchanged unless a reading type and a phase are both given, the type
        /// is input or output voltage, and the value contains the phase delimiter. Only then is the
        /// value split and the requested phase returned. With three phase values, index 1 returns
        /// the second value and index 3 returns null.
        /// </summary>
        private static string ParseReading(string value, int? readingType, int? phaseIndex)
        {
            if (!readingType.HasValue)
                return value;

            if (readingType.Value != ReadingTypes.OutputVoltage && readingType.Value != ReadingTypes.InputVoltage)
                return value;

            if (!phaseIndex.HasValue)
                return value;

            if (!value.Contains(UpsPhaseVoltages.Delimiter))
                return value;

            var voltages = value.Split(UpsPhaseVoltages.Delimiter);
            if (phaseIndex.Value >= voltages.Length)
                return null;

            return voltages[phaseIndex.Value];
        }

    }
}
