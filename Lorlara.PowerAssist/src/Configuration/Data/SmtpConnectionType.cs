/*
 * Lists the SMTP connection security choices: none, SSL or TLS.
 */
namespace Lorlara.PowerAssist.Configuration.Data;

public enum SmtpConnectionType
{
    None,
    SSL,
    TLS
}
