/*
 * A one-session SMTP server for tests on a loopback port chosen by the OS. The constructor starts
 * the listener and a background task that accepts one client, answers EHLO, AUTH, DATA and QUIT,
 * and stores the decoded AUTH PLAIN credentials and the message body. WaitForData waits for that
 * task to finish, and Dispose stops the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PowerAssist.Tests;

/// <summary>
/// A one-message SMTP listener on loopback: it records the AUTH PLAIN credentials and the DATA it got.
/// </summary>
public sealed class SmtpPeer : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, so parallel peers do not collide.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Task _serving;

    public SmtpPeer()
    {
        _listener.Start();
        // Serving starts right after Start, so a client that connects at once is accepted.
        _serving = Task.Run(ServeAsync);
    }

    /// <summary>
    /// This is only meaningful after Start, when the OS has assigned the port.
    /// </summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public string Credentials { get; private set; }
    public string Data { get; private set; }

    /// <summary>
    /// Waits up to 10 s for the session to end on QUIT or when the client disconnects. Data stays
    /// null if no DATA arrived. A timeout does not throw, but a faulted serving task makes Wait
    /// throw.
    /// </summary>
    public string WaitForData()
    {
        _serving.Wait(TimeSpan.FromSeconds(10));
        return Data;
    }

    private async Task ServeAsync()
    {
        // Only one client is ever accepted; a later connection is never answered.
        using var client = await _listener.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII);
        using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        await writer.WriteLineAsync("220 localhost ESMTP");
        string line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            var command = line.Split(' ')[0].ToUpperInvariant();
            // The multi-line EHLO reply advertises AUTH PLAIN, which leads the client to send its
            // credentials.
            if (command == "EHLO") await writer.WriteAsync("250-localhost\r\n250 AUTH PLAIN\r\n");
            else if (command == "AUTH")
            {
                // The third token is base64 of "authzid\0user\0password". With an empty authzid,
                // replacing the NULs gives " user password", and Trim leaves "user password".
                Credentials = Encoding.UTF8.GetString(Convert.FromBase64String(line.Split(' ')[2])).Replace('\0', ' ').Trim();
                await writer.WriteLineAsync("235 ok");
            }
            else if (command == "DATA")
            {
                await writer.WriteLineAsync("354 go on");
                var data = new StringBuilder();
                while ((line = await reader.ReadLineAsync()) != ".") data.AppendLine(line);
                Data = data.ToString();
                await writer.WriteLineAsync("250 queued");
            }
            else if (command == "QUIT")
            {
                await writer.WriteLineAsync("221 bye");
                return;
            }
            else await writer.WriteLineAsync("250 ok");
        }
    }

    /// <summary>
    /// Stops accepting connections; the serving task is not awaited.
    /// </summary>
    public void Dispose() => _listener.Stop();
}
