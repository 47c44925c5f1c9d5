/*
 * Connection values for the installer UI. They come as two numbered sets of network, community and
 * port, plus a server, two wireless entries and a culture override.
 */
namespace UsbShutdownInstallerWpfUi.CommandLine;

using System.Runtime.Serialization;

[DataContract]
public class CommandLineOptions
{
    [DataMember]
    public string Net1 { get; set; }

    [DataMember]
    public string Community1 { get; set; }

    [DataMember]
    public int Port1 { get; set; }

    [DataMember]
    public string Net2 { get; set; }

    [DataMember]
    public string Community2 { get; set; }

    [DataMember]
    public int Port2 { get; set; }

    [DataMember]
    public string Server { get; set; }

    [DataMember]
    public string Wireless1 { get; set; }

    [DataMember]
    public string Wireless2 { get; set; }

    [DataMember]
    public string OverrideCultureName { get; set; }
    
    /// <summary>
    /// Returns true when any of Net1, Net2, Wireless1, Wireless2 or Server holds non-blank text.
    /// Communities, ports and OverrideCultureName are ignored, so options holding only a culture
    /// override return false.
    /// </summary>
    public bool Any()
    {
        return false == string.IsNullOrWhiteSpace(Net1)
               || false == string.IsNullOrWhiteSpace(Net2)
               || false == string.IsNullOrWhiteSpace(Wireless1)
               || false == string.IsNullOrWhiteSpace(Wireless2)
               || false == string.IsNullOrWhiteSpace(Server);
    }
}
