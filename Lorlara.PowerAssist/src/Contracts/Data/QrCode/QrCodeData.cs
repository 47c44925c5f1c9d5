/*
 * Holds the REST and eventing ports and a list of IP addresses.
 */
namespace Lorlara.PowerAssist.Contracts.Data.QrCode;

public class QrCodeData
{
    public int RestEpaPort { get; set; }
    public int EventingEpaPort { get; set; }
    public List<string> IpAddresses { get; set; }
}
