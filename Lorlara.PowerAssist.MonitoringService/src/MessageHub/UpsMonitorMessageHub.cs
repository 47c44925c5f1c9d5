/*
 * Exposes SignalR hub methods that clients call for UPS discovery, a test email, SNMP connection
 * tests and file access checks. Connect and disconnect events are passed on as
 * UpsHubClientConnectionMessage instances over the default MvvmLight messenger, so subscribers
 * learn of clients without holding a hub reference. The discovery and email methods each open
 * their own ConfigurationClient per call and dispose it on return.
 */
namespace Lorlara.PowerAssist.MonitoringService.MessageHub
{
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using System.Linq;
    using System;
    using Microsoft.AspNetCore.SignalR;
    using Lorlara.PowerAssist.Configuration;
    using Lorlara.PowerAssist.Configuration.Data;
    using Lorlara.PowerAssist.Contracts.Data;
    using Lorlara.PowerAssist.Contracts.Data.Enums;
    using Lorlara.PowerAssist.Contracts.Data.Ups;
    using Lorlara.PowerAssist.Contracts.Interfaces;
    using Serilog;
    using Lorlara.PowerAssist.EmailService;
    using GalaSoft.MvvmLight.Messaging;
    using Lorlara.PowerAssist.EmailService.Data;
    using Lorlara.PowerAssist.MonitoringService.ClientNotification;
    using Lorlara.PowerAssist.SnmpProcessor;

    public class UpsMonitorMessageHub : Hub<IUpsMonitorMessageClient> 
    {
        /// <returns></returns>
        public override Task OnConnectedAsync()
        {
            base.OnConnectedAsync();
            Messenger.Default.Send(new UpsHubClientConnectionMessage(Context.ConnectionId, UpsHubClientConnectionMessage.ConnectionTypes.Connected));
            return Task.CompletedTask;
        }

        /// <param name="exception"></param>
        /// <returns></returns>
        public override Task OnDisconnectedAsync(Exception exception)
        {
            // The Disconnected message goes out before the base handler runs, whether or not the
            // connection closed with an exception.
            Messenger.Default.Send(new UpsHubClientConnectionMessage(Context.ConnectionId, UpsHubClientConnectionMessage.ConnectionTypes.Disconnected));

            return base.OnDisconnectedAsync(exception);
        }

        /// <summary>
        /// This command discovers UPS SNMP devices and, for up to two results, saves them to the configuration
        /// </summary>
        /// <param name="beginIpAddress"></param>
        /// <param name="endIpAddress"></param>
        /// <param name="community"></param>
        /// <returns></returns>
        public async Task<List<UpsSnmpDiscoveredItem>> DiscoverUpses(string beginIpAddress, string endIpAddress, string community)
        {
            try
            {
                using ConfigurationClient configClient = new ConfigurationClient(true);
                var snmpProcessor = new UpsSnmpProcessor();
                // Discovery scans the address range using the server connection settings currently
                // in configuration.
                var results =  snmpProcessor.DiscoverUpsDevices(beginIpAddress, endIpAddress, community, configClient.Configuration.ServerConnection);

                //is empty
                if (!results.Any())
                {
                    // With no results the client gets a no-results notification and a fresh empty
                    // list, and configuration is left untouched.
                    ClientNotificationHelper.NotifyClient(MessageNotificationType.DiscoveryNoResults);
                    return new List<UpsSnmpDiscoveredItem>();
                }

                //max result count
                if (results.Count > 2)
                {
                    // Above two devices nothing is saved; for example, three found devices return
                    // all three and the stored SNMP list stays as it was.
                    return results;
                }

                // One or two found devices replace the whole stored SNMP UPS list, discarding any
                // earlier entries.
                configClient.Configuration.ServerConnection.SnmpConnection.SnmpUpses = new List<SnmpUpsConfigItem>();

                //match
                results.ForEach(d =>
                {
                    // Every entry uses SNMP port 161 and the same community string, stored
                    // encrypted with UpsRsa.
                    configClient.Configuration.ServerConnection.SnmpConnection.SnmpUpses.Add(new SnmpUpsConfigItem
                    {
                        HostName = d.IpAddress,
                        Port = 161,
                        PublicCommunityString = CommonLib.Security.UpsRsa.Encrypt(community)
                    });
                });

                // Save persists the replaced list before the client is disposed at the end of the
                // using scope.
                configClient.Save();

                return results;
            }
            catch (Exception err)
            {
                // The error is logged and then rethrown to the calling client.
                Log.ForContext<UpsMonitorMessageHub>().Error(err, "Error during UPS SNMP discovery");
                throw;
            }


        }

        /// <summary>
        /// Sends a test email using the current email configuration
        /// </summary>
        /// <returns></returns>
        public async Task<bool> SendTestEmail()
        {
            try
            {
                using var configClient = new ConfigurationClient(true);
                var emailConfig = configClient.Configuration.Email;
                var toAddresses = new List<EmailAddress>();

                // Each recipient address doubles as its own display name.
                toAddresses.AddRange(emailConfig.EmailRecipients.Select( x=> new EmailAddress {Address = x, Name = x}));

                var fromAddresses = new List<EmailAddress>{new EmailAddress { Address = emailConfig.SenderEmail, Name = emailConfig.SenderName}};
                var emailMessage = new EmailMessage
                {
                    ToAddresses = toAddresses,
                    FromAddresses = fromAddresses,
                    Subject = Lorlara.PowerAssist.Configuration.Localization.LocalizerHelper.GetLocalizedString("ViewModelResources.NotificationSettings.TestEmail.TestSubject"),
                    Content = Lorlara.PowerAssist.Configuration.Localization.LocalizerHelper.GetLocalizedString("ViewModelResources.NotificationSettings.TestEmail.TestMessage")
                };

                var emailService = new UpsEmailService();

                // The SMTP target is logged before sending, so a later failure entry can be
                // matched to this server and port.
                Log.ForContext<UpsMonitorMessageHub>().Information($"Sending SMTP Message to {emailConfig.ServerConfiguration.SmtpServer}:{emailConfig.ServerConfiguration.Port}");
                emailService.Send(emailMessage, emailConfig.ServerConfiguration);


                return true;
            }
            catch (Exception err)
            {
                // Any exception is logged and reported to the caller as false rather than thrown.
                Log.ForContext<UpsMonitorMessageHub>().Error(err, "Error during Send Test Email");
                return false;
            }
        }

        /// <param name="configItem"></param>
        /// <returns></returns>
        public async Task<bool> TestSnmpConnection(SnmpUpsConfigItem configItem)
        {
            // The item is tested as passed in, without reading or saving configuration.
            var snmpProcessor = new UpsSnmpProcessor();
           return snmpProcessor.TestSnmpConnection(configItem);
        }

        /// <param name="filePathToValidate"></param>
        /// <returns></returns>
        public async Task<FileAccessValidationTypes> ValidateFile(string filePathToValidate)
        {
            // Checks run from cheapest to costliest: empty path, then existence, then an actual
            // open.
            if (string.IsNullOrEmpty(filePathToValidate))
            {
                return FileAccessValidationTypes.NotSpecified;
            }

            if (!System.IO.File.Exists(filePathToValidate))
            {
                return FileAccessValidationTypes.FileNotFound;
            }

            try
            {
                // FileShare.ReadWrite lets the open succeed while another process holds the file
                // for reading or writing; the stream is disposed before the result is returned.
                await using var fileCheck = new System.IO.FileStream(filePathToValidate, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                return fileCheck.CanRead ? FileAccessValidationTypes.Valid : FileAccessValidationTypes.NoPermissions;
            }
            catch
            {
                // Any open failure, such as access denied or a sharing violation, is reported as
                // NoPermissions.
                return FileAccessValidationTypes.NoPermissions;
            }
        }
    }
}
