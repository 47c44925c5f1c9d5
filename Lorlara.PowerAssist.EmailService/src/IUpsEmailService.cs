using Lorlara.PowerAssist.EmailService.Data;
using Lorlara.PowerAssist.Configuration.Data;

namespace Lorlara.PowerAssist.EmailService
{
    /// <summary>
    /// Sends one plain-text message through the SMTP server described by the given configuration. A
    /// connection, login or send failure is raised to the caller.
    /// </summary>
    public interface IUpsEmailService
    {
        /// <summary>
        /// Send email.
        /// </summary>
        /// <param name="message">Email message.</param>
        /// <param name="emailServerConfiguration">Email server configuration.</param>
        void Send( EmailMessage message, EmailServerConfiguration emailServerConfiguration );
    }
}
