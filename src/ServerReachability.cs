/*
 * Reports whether host:port accepts a TCP connection, blocking the caller until the connect
 * succeeds, fails or is cancelled after timeoutMs.
 */
using System.Net.Sockets;
using System.Threading;

namespace POS.Data.Services;

public static class ServerReachability
{
    /// <summary>True when a TCP connection to host:port opens within timeoutMs.</summary>
    public static bool CanConnect(string host, int port, int timeoutMs)
    {
        try
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(timeoutMs);
            client.ConnectAsync(host, port, cts.Token).AsTask().GetAwaiter().GetResult();
            return true;
        }
        catch
        {
            // A timeout cancels the connect and throws, so it lands here as false, just like a
            // refused or unresolvable host.
            return false;
        }
    }
}
