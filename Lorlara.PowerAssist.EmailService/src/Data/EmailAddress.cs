/*
 * Display name and address; the sender turns each into one MIME mailbox.
 */
namespace Lorlara.PowerAssist.EmailService.Data
{
    public class EmailAddress
    {
        public string Name { get; set; }

        public string Address { get; set; }
    }
}
