/*
 * Drives the static AgentSTUNServer over real UDP sockets on loopback. It must answer STUN binding
 * requests on both ports it is given, report each receive and send to the log handler, refuse
 * out-of-range ports, and release its sockets on Stop or on a failed Start. The server passes each
 * message as the sender object, which Log queues. Every test stops the server in finally so the
 * next one can bind again.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace RTC.Tests;

// AgentSTUNServer is static: all its tests stay in this one class so xunit runs them one after another.
public class AgentSTUNServerTests
{
    private readonly ConcurrentQueue<string> _log = new();

    private void Log(object? sender, EventArgs e) => _log.Enqueue((string)sender!);

    /// <summary>
    /// Binds two sockets to port 0 so the OS picks free ports, reads them back and closes both,
    /// leaving those ports free for the server.
    /// </summary>
    private static (int, int) FreePorts()
    {
        using var a = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        using var b = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        return (((IPEndPoint)a.Client.LocalEndPoint!).Port, ((IPEndPoint)b.Client.LocalEndPoint!).Port);
    }

    [Fact]
    public void StartAnswersBindingRequestsOnBothPortsAndStopReleasesThem()
    {
        var (port1, port2) = FreePorts();
        try
        {
            Assert.True(AgentSTUNServer.Start(port1, port2, Log));
            using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            client.Client.ReceiveTimeout = 5000;
            var clientEndPoint = (IPEndPoint)client.Client.LocalEndPoint!;

            foreach (var port in new[] { port1, port2 })
            {
                var request = new byte[20];
                request[1] = 0x01;                                 // binding request, length 0
                // Bytes 4-7 carry the STUN magic cookie and bytes 8-19 the 12-byte transaction id,
                // cut from a GUID.
                new byte[] { 0x21, 0x12, 0xA4, 0x42 }.CopyTo(request, 4);
                var transactionId = Guid.NewGuid().ToByteArray()[..12];
                transactionId.CopyTo(request, 8);
                client.Send(request, new IPEndPoint(IPAddress.Loopback, port));

                IPEndPoint? from = null;
                var reply = client.Receive(ref from);
                Assert.Equal(port, from.Port);
                Assert.Equal(0x0101, reply[0] << 8 | reply[1]);   // binding success response
                Assert.Equal(transactionId, reply[8..20]);
                // The server echoes the address the request came from, which must be the client's
                // own loopback endpoint.
                Assert.Equal(clientEndPoint, XorMappedAddress(reply));
            }
            Assert.Contains(_log, l => l.StartsWith("pri recv") && l.Contains($"<-{clientEndPoint}"));
            Assert.Contains(_log, l => l.StartsWith("pri send") && l.Contains($"->{clientEndPoint}"));
            Assert.Contains(_log, l => l.StartsWith("sec recv"));
            Assert.Contains(_log, l => l.StartsWith("sec send"));

            // Starting again after Stop succeeds only if both ports were released.
            AgentSTUNServer.Stop();
            Assert.True(AgentSTUNServer.Start(port1, port2, Log));
        }
        finally
        {
            AgentSTUNServer.Stop();
        }
    }

    [Fact]
    public void StartRefusesInvalidPortsAndLogsPortInUse()
    {
        var (port1, port2) = FreePorts();
        try
        {
            // Ports must lie in 1..65535, and each bad one is logged with a line starting
            // 'Invalid'.
            Assert.False(AgentSTUNServer.Start(0, port2, Log));
            Assert.False(AgentSTUNServer.Start(port1, 65536, Log));
            Assert.Equal(2, _log.Count(l => l.StartsWith("Invalid")));

            // Holding port2 makes the bind fail; Start reports this as false and logs an exception
            // instead of throwing.
            using (new UdpClient(new IPEndPoint(IPAddress.Any, port2)))
                Assert.False(AgentSTUNServer.Start(port1, port2, Log));
            Assert.Contains(_log, l => l.StartsWith("Exception AgentSTUNServer Start"));
            // Left stopped: the port it did bind is free again.
            using (new UdpClient(new IPEndPoint(IPAddress.Any, port1))) { }
        }
        finally
        {
            AgentSTUNServer.Stop();
        }
    }

    private static IPEndPoint XorMappedAddress(byte[] reply)
    {
        // Walks the attributes after the 20-byte header, each a 4-byte type/length header plus a
        // value padded to a multiple of 4: length 8 advances 12 bytes, length 5 advances 4 + 8 =
        // 12.
        for (int i = 20; i + 4 <= reply.Length; i += 4 + ((reply[i + 2] << 8 | reply[i + 3]) + 3) / 4 * 4)
        {
            if ((reply[i] << 8 | reply[i + 1]) != 0x0020)
                continue;
            // Byte 5 is the address family: 0x01 is IPv4, and anything else is read as a 16-byte
            // IPv6 address.
            int length = reply[i + 5] == 0x01 ? 4 : 16;
            var address = new byte[length];
            for (int j = 0; j < length; j++)
                address[j] = (byte)(reply[i + 8 + j] ^ reply[4 + j]);   // magic cookie, then transaction id
            // The port is XORed with the top 16 bits of the magic cookie.
            return new IPEndPoint(new IPAddress(address), (reply[i + 6] << 8 | reply[i + 7]) ^ 0x2112);
        }
        throw new InvalidOperationException("no XOR-MAPPED-ADDRESS");
    }
}
