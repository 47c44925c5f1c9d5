// Stand-in for a UPS wireless card. It serves the card's HTTP API that WirelessServerClient calls
// (GET ups, GET and PUT datetime) on http://127.0.0.1:PORT/, reads the UPS it reports from a JSON file
// (UpsDeviceInformation) on every call, so a run can take the UPS onto battery by editing the file, keeps
// the clock that PUT datetime sets, and answers SSDP M-SEARCHes for the cards with its location.
// Usage: WirelessCard PORT UPS.json [clock offset in seconds]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Ups.MonitoringClient.Monitoring;
using Ups.Ssdp;

var port = int.Parse(args[0]);
var upsFile = args[1];
var clockOffset = TimeSpan.FromSeconds(args.Length > 2 ? double.Parse(args[2]) : 0);

_ = Task.Run(AnswerSearches);

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
while (true)
{
    var context = await listener.GetContextAsync();
    var path = context.Request.Url!.AbsolutePath.Trim('/');
    var body = "";
    if (path == WirelessServerClient.UpsPath)
    {
        body = File.ReadAllText(upsFile);
    }
    else if (path == WirelessServerClient.DateTimePath && context.Request.HttpMethod == "PUT")
    {
        var set = JsonSerializer.Deserialize<WirelessDateTime>(context.Request.InputStream, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        clockOffset = DateTimeOffset.Parse(set.DateTime) - DateTimeOffset.UtcNow;
        body = "true";
    }
    else if (path == WirelessServerClient.DateTimePath)
    {
        body = JsonSerializer.Serialize(new WirelessDateTime { DateTime = (DateTimeOffset.UtcNow + clockOffset).ToString("o") }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
    }
    else
    {
        context.Response.StatusCode = 404;
    }
    context.Response.ContentType = "application/json";
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

async Task AnswerSearches()
{
    using var udp = new UdpClient();
    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
    udp.Client.Bind(new IPEndPoint(IPAddress.Any, SsdpDiscoveryHelper.MulticastEndPoint.Port));
    udp.JoinMulticastGroup(SsdpDiscoveryHelper.MulticastEndPoint.Address);
    while (true)
    {
        var search = await udp.ReceiveAsync();
        var text = Encoding.ASCII.GetString(search.Buffer);
        if (!text.StartsWith("M-SEARCH") || !text.Contains(SsdpDiscoveryHelper.SearchTarget)) continue;
        var answer = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nST: {SsdpDiscoveryHelper.SearchTarget}\r\nUSN: uuid:wireless-card-{port}::{SsdpDiscoveryHelper.SearchTarget}\r\nLOCATION: http://127.0.0.1:{port}/{WirelessServerClient.UpsPath}\r\n\r\n");
        await udp.SendAsync(answer, answer.Length, search.RemoteEndPoint);
    }
}
