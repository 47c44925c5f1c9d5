/*
 * Sends the M-SEARCH once to the SSDP multicast address, then collects unicast answers until the
 * search time ends. Cancelling the pending receive raises OperationCanceledException, which ends
 * the loop. An answer counts only with the exact ST line and a LOCATION that parses as an absolute
 * URI, and the hosts found are deduplicated.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Ups.Ssdp
{
    /// <summary>
    /// SSDP discovery of UPS wireless cards: one M-SEARCH for the cards' search target, and the
    /// host:port of the LOCATION in each answer that arrives within the search time.
    /// </summary>
    public static class SsdpDiscoveryHelper
    {
        public const string SearchTarget = "urn:powerassist:device:ups-wireless-card:1";
        public static readonly IPEndPoint MulticastEndPoint = new(IPAddress.Parse("239.255.255.250"), 1900);
        private const int SearchSeconds = 1;

        public static async Task<List<string>> SearchForDevices()
        {
            var found = new List<string>();
            // Port 0 binds an ephemeral port, and the answers come back to it.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            // MX matches the search time, so cards spread their answers within the window this
            // method listens for.
            var search = Encoding.ASCII.GetBytes($"M-SEARCH * HTTP/1.1\r\nHOST: {MulticastEndPoint}\r\nMAN: \"ssdp:discover\"\r\nMX: {SearchSeconds}\r\nST: {SearchTarget}\r\n\r\n");
            await udp.SendAsync(search, search.Length, MulticastEndPoint);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(SearchSeconds));
            try
            {
                while (true)
                {
                    var answer = Encoding.ASCII.GetString((await udp.ReceiveAsync(timeout.Token)).Buffer).Split("\r\n");
                    var location = answer.FirstOrDefault(l => l.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase));
                    if (answer.Contains($"ST: {SearchTarget}") && location != null && Uri.TryCreate(location["LOCATION:".Length..].Trim(), UriKind.Absolute, out var uri))
                        found.Add(uri.Authority);
                }
            }
            catch (OperationCanceledException)
            {
            }
            // Distinct drops a card that answered more than once.
            return found.Distinct().ToList();
        }
    }
}
