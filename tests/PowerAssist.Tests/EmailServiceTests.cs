/*
 * Sends through UpsEmailService to a local SMTP peer and checks what arrived. In plain mode that
 * is the decrypted credentials and the message text; when TLS is requested, no data must arrive at
 * all.
 */
using Lorlara.PowerAssist.CommonLib.Security;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.EmailService.Data;
using Xunit;

namespace PowerAssist.Tests;

public class EmailServiceTests
{
    [Fact]
    public void Send_DeliversSubjectAndBody_AfterAuthenticatingWithTheDecryptedPassword()
    {
        using var peer = new SmtpPeer();
        var message = new EmailMessage
        {
            Subject = "UPS on battery",
            Content = "No AC detected",
            ToAddresses = new List<EmailAddress> { new EmailAddress { Name = "Ops", Address = "ops@example.com" } },
            FromAddresses = new List<EmailAddress> { new EmailAddress { Name = "UPS", Address = "ups@example.com" } },
        };
        var server = new EmailServerConfiguration
        {
            SmtpServer = "127.0.0.1",
            Port = peer.Port,
            SmtpConnectionType = SmtpConnectionType.None,
            UseAuthentication = true,
            AuthenticationAccount = "monitor",
            AuthenticationPassword = UpsRsa.Encrypt("pa55"),
        };

        new UpsEmailService().Send(message, server);

        var data = peer.WaitForData();
        // Credentials holds the account and the password separated by one space.
        Assert.Equal("monitor pa55", peer.Credentials);
        Assert.Contains("Subject: UPS on battery", data);
        Assert.Contains("No AC detected", data);
        Assert.Contains("ops@example.com", data);
    }

    [Fact]
    public void Send_WithTls_FailsWhenTheServerOffersNoStartTls_InsteadOfSendingInTheClear()
    {
        using var peer = new SmtpPeer();
        var message = new EmailMessage { Subject = "UPS on battery", Content = "No AC detected", ToAddresses = new List<EmailAddress> { new EmailAddress { Address = "ops@example.com" } }, FromAddresses = new List<EmailAddress> { new EmailAddress { Address = "ups@example.com" } } };
        // TLS is requested without authentication, and the test expects Send to refuse rather than
        // fall back to an unencrypted session.
        var server = new EmailServerConfiguration { SmtpServer = "127.0.0.1", Port = peer.Port, SmtpConnectionType = SmtpConnectionType.TLS };

        Assert.Throws<NotSupportedException>(() => new UpsEmailService().Send(message, server));
        // A null Data means the peer received no message body before the exception.
        Assert.Null(peer.Data);
    }
}
