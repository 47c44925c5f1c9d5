using System.Linq;
using MimeKit;
using MimeKit.Text;
using MailKit.Net.Smtp;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.CommonLib.Security;
using Lorlara.PowerAssist.EmailService.Data;

namespace Lorlara.PowerAssist.EmailService
{
    /// <summary>
    /// Builds a new message and opens a new connection for every Send call.
    /// </summary>
    public class UpsEmailService : IUpsEmailService
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public UpsEmailService()
        {
        }

        /// <summary>
        /// Send email.
        /// </summary>
        /// <param name="emailMessage">Email message.</param>
        /// <param name="serverConfiguration">Email server configuration.</param>
        public void Send( EmailMessage emailMessage, EmailServerConfiguration serverConfiguration )
        {
            MimeMessage mimeMessage = new();

            // Each address keeps its display name. With an empty To list there is no recipient,
            // and the send fails.
            mimeMessage.To.AddRange( emailMessage.ToAddresses.Select( x => new MailboxAddress( x.Name, x.Address ) ) );
            mimeMessage.From.AddRange( emailMessage.FromAddresses.Select( x => new MailboxAddress( x.Name, x.Address ) ) );

            mimeMessage.Subject = emailMessage.Subject;
            // The body is plain text only, so any markup in Content is sent as literal characters.
            mimeMessage.Body = new TextPart( TextFormat.Text )
            {
                Text = emailMessage.Content
            };


            using ( SmtpClient client = new() )
            {
                // For SSL and TLS the port decides: implicit SSL on port 465, STARTTLS on other
                // ports, and the connection fails when the server does not offer it. Any other
                // connection type sends in the clear.
                client.Connect( serverConfiguration.SmtpServer, serverConfiguration.Port,
                           serverConfiguration.SmtpConnectionType == SmtpConnectionType.SSL ||
                           serverConfiguration.SmtpConnectionType == SmtpConnectionType.TLS
                               ? serverConfiguration.Port == 465 ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.StartTls
                               : MailKit.Security.SecureSocketOptions.None );

                if ( serverConfiguration.UseAuthentication == true )
                {
                    // The stored password is encrypted, so it is decrypted just before login.
                    // Authentication runs only when UseAuthentication is true; false leaves the
                    // session anonymous.
                    client.Authenticate( serverConfiguration.AuthenticationAccount,
                                         UpsRsa.Decrypt( serverConfiguration.AuthenticationPassword ) );
                }

                client.Send( mimeMessage );
                // Passing true sends QUIT so the server closes the session cleanly before the
                // client is disposed.
                client.Disconnect( true );
            }
        }
    }
}
