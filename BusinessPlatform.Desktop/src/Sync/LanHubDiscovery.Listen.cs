using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Desktop.Sync;

public sealed partial class LanHubDiscovery
{
    /// <summary>
    /// Listens for hub announcements on the shop LAN, on one dual-stack socket, and hands each
    /// datagram to <see cref="HandleAsync"/>. A port that cannot be opened leaves the stored
    /// addresses as they are; a bad datagram is dropped.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        UdpClient udp;
        try
        {
            udp = new UdpClient(AddressFamily.InterNetworkV6);
            udp.Client.DualMode = true;
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.IPv6Any, Port));
        }
        catch (SocketException ex)
        {
            _log.LogWarning(ex, "Hub discovery could not listen on UDP port {Port}.", Port);
            return;
        }

        using (udp)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var received = await udp.ReceiveAsync(stoppingToken);
                    await HandleAsync(received.Buffer, received.RemoteEndPoint.Address, stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _log.LogDebug(ex, "A hub announcement could not be handled.");
                }
            }
        }
    }
}
