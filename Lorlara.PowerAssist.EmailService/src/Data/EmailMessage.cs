/*
 * Carries recipients, senders, subject and body text, which the sending service copies into a
 * plain-text MIME message.
 */
using System.Collections.Generic;

namespace Lorlara.PowerAssist.EmailService.Data
{
    public class EmailMessage
    {
        /// <summary>
        /// Both lists start empty, so callers can add addresses directly.
        /// </summary>
        public EmailMessage()
        {
            ToAddresses = new List<EmailAddress>();
            FromAddresses = new List<EmailAddress>();
        }

        public List<EmailAddress> ToAddresses { get; set; }

        public List<EmailAddress> FromAddresses { get; set; }

        public string Subject { get; set; }

        public string Content { get; set; }
    }
}
